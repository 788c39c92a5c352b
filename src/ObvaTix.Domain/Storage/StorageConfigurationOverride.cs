using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// An exception (override) of the freezer hierarchy: a node below the freezer level that does not
/// follow the default child count at its level, e.g. a push rack's irregular columns. The override
/// applies from the node's own level downward, so the freezer-wide default stays in effect above.
/// </summary>
/// <remarks>
/// Stores <see cref="NodePath"/> as five level indices plus a depth, mirroring StorageNode's path
/// columns.
/// </remarks>
public sealed class StorageConfigurationOverride : AuditedEntity
{
    /// <summary>
    /// Owning freezer.
    /// </summary>
    public Guid FreezerId { get; private set; }

    /// <summary>
    /// Depth of the overridden node, 1 through 5.
    /// </summary>
    public int Level { get; private set; }

    /// <summary>
    /// Index of the node on level 1, 0 when unused.
    /// </summary>
    public int L1 { get; private set; }
    /// <summary>
    /// Indices for levels 2 to 5, 0 when the path is shallower.
    /// </summary>
    public int L2 { get; private set; }
    public int L3 { get; private set; }
    public int L4 { get; private set; }
    public int L5 { get; private set; }

    /// <summary>
    /// Number of child nodes of the overridden node, 1..999.
    /// </summary>
    public int ChildCount { get; private set; }

    /// <summary>
    /// Path of the overridden node.
    /// </summary>
    public StoragePath NodePath => StoragePath.FromColumns(L1, L2, L3, L4, L5, Level);

    private StorageConfigurationOverride()
    {
    }

    /// <summary>
    /// Creates an override; the node must be a node of level 1 or deeper.
    /// </summary>
    public StorageConfigurationOverride(Guid freezerId, StoragePath nodePath, int childCount)
    {
        // An empty freezer id is rejected so every override has an owner.
        FreezerId = Guard.NotEmpty(freezerId, nameof(freezerId));
        if (nodePath.IsRoot)
        {
            throw new DomainException("exception.root", "Exceptions apply to a node of level 1 or deeper.");
        }

        // Path validity against the freezer's layout is not checked here; FreezerLayout skips
        // paths that are too deep.
        SetPath(nodePath);
        SetChildCount(childCount);
    }

    /// <summary>
    /// Updates the overridden node's child count.
    /// </summary>
    public void SetChildCount(int childCount)
    {
        ChildCount = Guard.InRange(childCount, nameof(childCount), 1, Limits.MaxChildrenPerNode);
    }

    /// <summary>
    /// Stored as five columns plus depth; NodePath rebuilds the path with FromColumns, which stops
    /// at the first 0.
    /// </summary>
    internal void SetPath(StoragePath path)
    {
        Level = path.Depth;
        L1 = path.L1;
        L2 = path.L2;
        L3 = path.L3;
        L4 = path.L4;
        L5 = path.L5;
    }

    /// <summary>
    /// Re-parents the override onto another freezer and path.
    /// </summary>
    public void MoveTo(Guid freezerId, StoragePath path)
    {
        FreezerId = Guard.NotEmpty(freezerId, nameof(freezerId));
        // Unlike the constructor, a root path is not rejected here and would be stored with Level
        // 0.
        SetPath(path);
    }
}
