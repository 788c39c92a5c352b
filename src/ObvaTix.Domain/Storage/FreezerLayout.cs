using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// The tree of a freezer, derived on demand from the level counts, the number of box slots per leaf
/// node (the default) and the exceptions: nodes whose number of child nodes differs from the
/// default at their depth.
/// </summary>
public sealed class FreezerLayout
{
    /// <summary>
    /// _levelCounts[d] is the child count of a node at depth d for d &lt; LevelCount; depth
    /// LevelCount uses BoxesPerNode.
    /// </summary>
    private readonly int[] _levelCounts;
    private readonly Dictionary<StoragePath, int> _exceptions;
    /// <summary>
    /// Every ancestor of an exception node, from the root down to the node itself, so BoxSlotsUnder
    /// can tell when a subtree needs an exact walk rather than a product of defaults.
    /// </summary>
    private readonly HashSet<StoragePath> _exceptionPrefixes;

    /// <summary>
    /// Creates a layout. Exceptions at the root or below the hierarchy depth are ignored.
    /// </summary>
    public FreezerLayout(IReadOnlyList<int> levelCounts, int boxesPerNode, IEnumerable<(StoragePath node, int childCount)> exceptions)
    {
        ArgumentNullException.ThrowIfNull(levelCounts);
        if (levelCounts.Count is < 1 or > Limits.MaxStorageLevels)
        {
            throw new DomainException("levels.count", "A freezer must have between 1 and 5 levels.");
        }

        // Copied to an array so later changes to the caller's list do not alter the layout.
        _levelCounts = levelCounts.ToArray();
        BoxesPerNode = boxesPerNode;
        _exceptions = new Dictionary<StoragePath, int>();
        _exceptionPrefixes = [];
        foreach (var (node, childCount) in exceptions)
        {
            // Root exceptions and paths deeper than the hierarchy are dropped silently instead of
            // throwing.
            if (node.IsRoot || node.Depth > _levelCounts.Length)
            {
                continue;
            }

            // A later duplicate of the same path overwrites the earlier count.
            _exceptions[node] = childCount;
            // Inclusive of node.Depth, so the exception node itself is a prefix; for 1.2 this adds
            // the root, 1 and 1.2.
            for (var depth = 0; depth <= node.Depth; depth++)
            {
                _exceptionPrefixes.Add(node.Truncate(depth));
            }
        }
    }

    /// <summary>Depth of the freezer, number of levels below the freezer itself.</summary>
    public int LevelCount => _levelCounts.Length;

    /// <summary>Number of box slots in a leaf node by default.</summary>
    public int BoxesPerNode { get; }

    /// <summary>All exceptions of the freezer, keyed by the overridden node.</summary>
    public IReadOnlyDictionary<StoragePath, int> Exceptions => _exceptions;

    /// <summary>Whether the node is at the depth of the hierarchy, i.e. a leaf holding box slots.</summary>
    public bool IsLeaf(StoragePath node) => node.Depth == LevelCount;

    /// <summary>The default number of child nodes of a node at the given depth (0..LevelCount).</summary>
    public int DefaultChildCount(int depth)
        => depth < LevelCount ? _levelCounts[depth] : BoxesPerNode;

    /// <summary>Effective number of child nodes, respecting the node's own exception.</summary>
    public int ChildCount(StoragePath node)
    {
        if (node.Depth > LevelCount)
        {
            throw new DomainException("path.too_deep", "The path is deeper than the freezer hierarchy.");
        }

        // An exception on a leaf replaces BoxesPerNode for that leaf.
        return _exceptions.TryGetValue(node, out var childCount) ? childCount : DefaultChildCount(node.Depth);
    }

    /// <summary>Whether the node carries its own exception.</summary>
    public bool TryGetException(StoragePath node, out int childCount) => _exceptions.TryGetValue(node, out childCount);

    /// <summary>Whether the node exists in the freezer tree (every index within its parent's child count).</summary>
    public bool Contains(StoragePath node)
    {
        if (node.Depth > LevelCount)
        {
            return false;
        }

        for (var depth = 0; depth < node.Depth; depth++)
        {
            // The index at depth+1 is checked against its parent's effective count, so an
            // exception higher up can make deeper paths invalid.
            var index = node[depth + 1];
            if (index < 1 || index > ChildCount(node.Truncate(depth)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether a box slot may hold a box: a leaf node and a slot index within its child count.</summary>
    public bool IsValidBoxSlot(StoragePath leaf, int slot) =>
        IsLeaf(leaf) && Contains(leaf) && slot >= 1
        && slot <= ChildCount(leaf);

    /// <summary>Total number of box slots in the freezer tree.</summary>
    public long TotalBoxSlots() => BoxSlotsUnder(StoragePath.Root);

    /// <summary>Number of box slots under a node, 0 when the node is not in the tree.</summary>
    public long BoxSlotsUnder(StoragePath node)
    {
        if (!Contains(node))
        {
            return 0;
        }

        if (IsLeaf(node))
        {
            return ChildCount(node);
        }

        // Exceptions lie in this subtree, so each child is summed separately.
        if (_exceptionPrefixes.Contains(node))
        {
            var total = 0L;
            var childCount = ChildCount(node);
            for (var index = 1; index <= childCount; index++)
            {
                total += BoxSlotsUnder(node.Append(index));
            }

            return total;
        }

        // No exception below, so the count is the product of defaults from this depth down; e.g.
        // at depth 1 with levels [2,3,4] and 10 boxes, 3*4*10 = 120. long keeps 999^6 from
        // overflowing.
        var below = 1L;
        for (var depth = node.Depth; depth <= LevelCount; depth++)
        {
            below *= DefaultChildCount(depth);
        }

        return below;
    }

    /// <summary>
    /// Enumerates the leaf nodes below a node in document order. The node itself when it is a leaf;
    /// empty when it is not in the tree.
    /// </summary>
    public IEnumerable<StoragePath> EnumerateLeaves(StoragePath? from = null)
    {
        var start = from ?? StoragePath.Root;
        if (!Contains(start))
        {
            yield break;
        }

        if (IsLeaf(start))
        {
            yield return start;
            yield break;
        }

        // Recursion depth is bounded by LevelCount, at most 5.
        var count = ChildCount(start);
        for (var index = 1; index <= count; index++)
        {
            foreach (var leaf in EnumerateLeaves(start.Append(index)))
            {
                yield return leaf;
            }
        }
    }

    /// <summary>
    /// Whether an exception overrides a count at or below the node.
    /// </summary>
    public bool HasExceptionsAtOrBelow(StoragePath node) => _exceptions.Keys.Any(node.IsPrefixOf);

    /// <summary>
    /// Whether another layout describes the same default shape: same levels, counts and boxes per
    /// leaf, ignoring the exceptions.
    /// </summary>
    public bool HasSameDefaultShape(FreezerLayout other)
        => other.BoxesPerNode == BoxesPerNode && other._levelCounts.SequenceEqual(_levelCounts);
}
