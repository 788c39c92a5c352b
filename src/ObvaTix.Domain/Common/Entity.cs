namespace ObvaTix.Domain.Common;

/// <summary>
/// Base for all persisted things. Ids are sequential Guid v7s.
/// </summary>
public abstract class Entity
{
    protected Entity()
    {
        Id = Guid.CreateVersion7();
    }

    protected Entity(Guid id)
    {
        // An empty id is replaced with a fresh v7 id rather than rejected.
        Id = id == Guid.Empty ? Guid.CreateVersion7() : id;
    }

    public Guid Id { get; private set; }
}
