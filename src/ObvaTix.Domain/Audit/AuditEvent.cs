/*
 * Builds one audit-log record from raw event data. Each text field is clipped to a fixed length
 * instead of being rejected, so oversized input never stops an event from being logged. The
 * timestamp is normalised to UTC through Guard.Utc, and every property has a private setter, so a
 * record is fixed once constructed.
 */
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Audit;

/// <summary>
/// One immutable line in the security/activity log. User and entity names
/// are stored as plain text.
/// </summary>
public sealed class AuditEvent : Entity
{
    public const int ActionMax = 64;
    public const int EntityTypeMax = 64;
    public const int SummaryMax = 512;
    public const int DetailsMax = 16_000;

    /// <summary>
    /// The parameterless constructor fills the two non-nullable strings with empty text, so they
    /// are not null when the object is built without arguments.
    /// </summary>
    private AuditEvent()
    {
        Action = string.Empty;
        UserName = string.Empty;
    }

    public AuditEvent(DateTime occurredUtc, Guid? userId, string? userName,
        string action, string? entityType, string? entityId,
        string? summary, string? details, string? ipAddress, bool succeeded)
    {
        OccurredUtc = Guard.Utc(occurredUtc);
        UserId = userId;
        // A null or empty user name becomes "(anonymous)". An 80-character name keeps only its
        // first 64 characters.
        UserName = Clip(userName, 64) ?? "(anonymous)";
        Action = Clip(action, ActionMax) ?? "unknown";
        EntityType = Clip(entityType, EntityTypeMax);
        EntityId = Clip(entityId, 64);
        Summary = Clip(summary, SummaryMax);
        Details = Clip(details, DetailsMax);
        IpAddress = Clip(ipAddress, 64);
        Succeeded = succeeded;
    }

    public DateTime OccurredUtc { get; private set; }
    public Guid? UserId { get; private set; }
    public string UserName { get; private set; }
    public string Action { get; private set; }
    public string? EntityType { get; private set; }
    public string? EntityId { get; private set; }
    public string? Summary { get; private set; }
    public string? Details { get; private set; }
    public string? IpAddress { get; private set; }
    public bool Succeeded { get; private set; }

    /// <summary>
    /// Null and empty both give null, so optional columns never hold "". Longer text keeps its
    /// first max characters; for example, a 600-character summary becomes its first 512.
    /// </summary>
    private static string? Clip(string? value, int max)
        => string.IsNullOrEmpty(value) ? null : value.Length <= max ? value : value[..max];
}
