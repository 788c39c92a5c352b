namespace ObvaTix.Domain.Common;

/// <summary>
/// Entity with a concurrency token and who/when audit columns.
/// </summary>
public abstract class AuditedEntity : Entity, IVersioned, IAuditedEntity
{
    protected AuditedEntity()
    {
    }

    protected AuditedEntity(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Only readable here; both the version and the audit columns stay at their defaults unless set
    /// from outside this class.
    /// </summary>
    public long Version { get; private set; }

    public DateTime CreatedUtc { get; private set; }
    public Guid? CreatedById { get; private set; }
    public DateTime UpdatedUtc { get; private set; }
    public Guid? UpdatedById { get; private set; }
}
