/*
 * Records which new entity id was created for a given key of a given entity type during a
 * migration run. The constructor requires and trims the type (up to 64 characters) and the key (up
 * to 128), requires a non-empty new id and normalises the creation time to UTC.
 */
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Legacy;

/// <summary>
/// Cross-reference between an original ObvaTix row and the record the
/// migration created.
/// </summary>
public sealed class LegacyIdMapping : Entity
{
    private LegacyIdMapping()
    {
        EntityType = string.Empty;
        LegacyKey = string.Empty;
    }

    public LegacyIdMapping(string entityType, string legacyKey, Guid newId,
        Guid migrationRunId, DateTime createdUtc)
    {
        EntityType = Guard.RequiredText(entityType, nameof(entityType), 64);
        LegacyKey = Guard.RequiredText(legacyKey, nameof(legacyKey), 128);
        NewId = Guard.NotEmpty(newId, nameof(newId));
        // The run id is stored without a check, so Guid.Empty is accepted here.
        MigrationRunId = migrationRunId;
        CreatedUtc = Guard.Utc(createdUtc);
    }

    public string EntityType { get; private set; }
    public string LegacyKey { get; private set; }
    public Guid NewId { get; private set; }
    public Guid MigrationRunId { get; private set; }
    public DateTime CreatedUtc { get; private set; }
}
