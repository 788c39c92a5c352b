using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// A location node below the freezer level: identified by its path, carrying a short label
/// ("Goblet 5", "Canister F"). The freezer itself (the root path) has no node; its name and
/// description live on the <see cref="Freezer"/> aggregate.
/// </summary>
/// <remarks>
/// <para>
/// Stores <see cref="Path"/> as five level indices plus a depth.
/// </para>
/// </remarks>
public sealed class StorageNode : AuditedEntity
{
    /// <summary>
    /// Owning freezer.
    /// </summary>
    public Guid FreezerId { get; private set; }

    /// <summary>
    /// Depth of the node, 1 through 5.
    /// </summary>
    public int Level { get; private set; }

    /// <summary>
    /// Index of the node on level 1 (0 when the path is shallower ..).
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
    /// Short label, 1..32 characters after Guard.RequiredText.
    /// </summary>
    public string Label { get; private set; }

    /// <summary>
    /// Path of the node within its freezer.
    /// </summary>
    public StoragePath Path => StoragePath.FromColumns(L1, L2, L3, L4, L5, Level);

    private StorageNode()
    {
        Label = string.Empty;
    }

    /// <summary>
    /// Creates a node below the freezer level, labelled right away.
    /// </summary>
    public StorageNode(Guid freezerId, StoragePath path, string label)
    {
        FreezerId = Guard.NotEmpty(freezerId, nameof(freezerId));
        if (path.IsRoot)
        {
            throw new DomainException("node.root", "The freezer itself cannot carry a node label.");
        }

        // Set before Relabel so the property holds a value if the label guard throws.
        Label = string.Empty;
        SetPath(path);
        Relabel(label);
    }

    /// <summary>
    /// Changes the node's label.
    /// </summary>
    public void Relabel(string label)
    {
        Label = Guard.RequiredText(label, nameof(label), Limits.NodeLabelMax);
    }

    /// <summary>
    /// Re-parents the node onto another freezer and path.
    /// </summary>
    public void MoveTo(Guid freezerId, StoragePath path)
    {
        FreezerId = Guard.NotEmpty(freezerId, nameof(freezerId));
        // Unlike the constructor, a root path is not rejected here.
        SetPath(path);
    }

    private void SetPath(StoragePath path)
    {
        Level = path.Depth;
        L1 = path.L1;
        L2 = path.L2;
        L3 = path.L3;
        L4 = path.L4;
        L5 = path.L5;
    }
}
