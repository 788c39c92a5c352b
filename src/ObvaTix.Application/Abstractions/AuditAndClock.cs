namespace ObvaTix.Application.Abstractions;

/// <summary>
/// Record takes no token and returns nothing, while RecordNowAsync writes at once and defaults
/// success to false, unlike Record.
/// </summary>
public interface IAuditLog
{
    /// <summary>
    /// Record one event. <paramref name="detail"/> is human-readable (never a raw stack
    /// trace); <paramref name="metadata"/> is the machine-readable structured payload.
    /// </summary>
    void Record(
        string action,
        string entityType,
        object? entityId,
        string detail,
        object? metadata = null,
        bool success = true);

    /// <summary>
    /// Write one event immediately and return once it is written. Requests that carry no user
    /// supply a <paramref name="targetLabel"/>.
    /// </summary>
    Task RecordNowAsync(
        string action,
        string entityType,
        object? entityId,
        string detail,
        object? metadata = null,
        bool success = false,
        string? targetLabel = null,
        CancellationToken ct = default);
}

/// <summary>Wall clock, so expiry behaviour is testable.</summary>
public interface IClock
{
    /// <summary>
    /// Use this rather than DateTime.Now so tests can fix the time.
    /// </summary>
    DateTime UtcNow { get; }
}
