using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// One named level of a freezer hierarchy: its name, its depth (1..5) and the number of nodes it
/// has below a single node of its parent level.
/// </summary>
public sealed class StorageLevelDefinition
{
    public Guid FreezerId { get; private set; }

    /// <summary>Position in the hierarchy, 1 (outermost) through 5.</summary>
    public int Depth { get; private set; }

    /// <summary>Free name, e.g. "Cabinet".</summary>
    public string Name { get; private set; }

    /// <summary>Number of nodes of this level below one node of the parent level (1..999).</summary>
    public int Count { get; private set; }

    private StorageLevelDefinition()
    {
        Name = string.Empty;
    }

    /// <summary>
    /// Callers pass depth 1..5 and an already validated name and count; this constructor repeats no
    /// checks.
    /// </summary>
    internal StorageLevelDefinition(Guid freezerId, int depth, string name, int count)
    {
        FreezerId = freezerId;
        Depth = depth;
        Name = name;
        Count = count;
    }

    /// <summary>
    /// Inputs are validated by Freezer.Reconfigure, the only caller.
    /// </summary>
    internal void Update(string name, int count)
    {
        Name = name;
        Count = count;
    }
}
