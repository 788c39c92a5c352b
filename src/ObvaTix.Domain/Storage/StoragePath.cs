using System.Runtime.CompilerServices;
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// The place name of a freezer tree: a prefix of the indices from the freezer root down into the
/// tree, between zero levels (the freezer itself) and five levels. The root serializes as an empty
/// string; a node path as its indices joined by dots, e.g. <c>1.2.3</c>.
/// </summary>
public readonly struct StoragePath : IEquatable<StoragePath>
{
    /// <summary>
    /// Null for the root, so default(StoragePath) is the root and Depth is 0.
    /// </summary>
    private readonly int[]? _indices;

    private StoragePath(int[] indices)
    {
        _indices = indices;
    }

    /// <summary>The freezer root, a whole freezer.</summary>
    public static StoragePath Root => default;

    /// <summary>
    /// Number of levels selected, 0 = freezer, 1..5 = nodes of the freezer.
    /// </summary>
    public int Depth => _indices?.Length ?? 0;

    /// <summary>Whether the path denotes the freezer itself.</summary>
    public bool IsRoot => Depth == 0;

    /// <summary>
    /// The index of a level, 1..5; 0 when the level is not selected.
    /// </summary>
    public int this[int level] =>
        level >= 1 && level <= Depth ? _indices![level - 1] : 0;

    /// <summary>
    /// The indices of the selected levels, outermost first.
    /// </summary>
    public IReadOnlyList<int> Indices => _indices ?? [];

    public int L1 => this[1];
    public int L2 => this[2];
    public int L3 => this[3];
    public int L4 => this[4];
    public int L5 => this[5];

    /// <summary>
    /// Creates a path from its outermost-first indices; each index is 1..999, there are 0..5.
    /// </summary>
    public static StoragePath Of(params int[] indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        if (indices.Length > Limits.MaxStorageLevels)
        {
            throw new DomainException("path.too_deep", "A storage path has at most 5 levels.");
        }

        foreach (var index in indices)
        {
            if (index is < 1 or > Limits.MaxChildrenPerNode)
            {
                throw new DomainException("path.invalid_index", "Storage path indices must be between 1 and 999.");
            }
        }

        // The input array is cloned so the caller cannot change the path afterwards.
        return indices.Length == 0 ? StoragePath.Root : new StoragePath((int[])indices.Clone());
    }

    /// <summary>
    /// Creates a path from the five stored columns and the depth.
    /// </summary>
    public static StoragePath FromColumns(int l1, int l2, int l3, int l4, int l5, int depth = 5)
    {
        Span<int> cols = [l1, l2, l3, l4, l5];
        var list = new List<int>(5);
        // Reading stops at the first column that is 0 or less, so a depth larger than the filled
        // columns yields a shorter path and the gap is never an error.
        for (var i = 0; i < Math.Min(depth, 5); i++)
        {
            if (cols[i] <= 0)
            {
                break;
            }

            list.Add(cols[i]);
        }

        return StoragePath.Of(list.ToArray());
    }

    /// <summary>
    /// Parses a dot-separated path; an empty or blank string is the freezer root.
    /// </summary>
    public static StoragePath Parse(string text)
    {
        if (!StoragePath.TryParse(text, out var path))
        {
            throw new DomainException("path.invalid", "Storage path must look like '1.2.3' (up to 5 positive integers).");
        }

        return path;
    }

    /// <summary>
    /// Parses a dot-separated path, returning <c>false</c> when it is not a valid path.
    /// </summary>
    public static bool TryParse(string? text, out StoragePath path)
    {
        path = StoragePath.Root;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Entries are trimmed, so " 1 . 2 " is accepted; an empty segment as in "1..2" fails to
        // parse and returns false.
        var parts = text.Split('.', StringSplitOptions.TrimEntries);
        if (parts.Length > Limits.MaxStorageLevels)
        {
            return false;
        }

        var indices = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None rejects signs, spaces and thousands separators, leaving plain
            // digits only.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value)
                || value is < 1 or > Limits.MaxChildrenPerNode)
            {
                return false;
            }

            indices[i] = value;
        }

        path = parts.Length == 0 ? StoragePath.Root : new StoragePath(indices);
        return true;
    }

    /// <summary>
    /// Returns a path one level deeper.
    /// </summary>
    public StoragePath Append(int index)
    {
        // Going through Of revalidates, so appending beyond depth 5 or an index outside 1..999
        // throws.
        var indices = new int[Depth + 1];
        Indices.ToArray().CopyTo(indices, 0);
        indices[^1] = index;
        return StoragePath.Of(indices);
    }

    /// <summary>
    /// Returns the prefix of a given depth.
    /// </summary>
    public StoragePath Truncate(int depth)
    {
        if (depth >= Depth)
        {
            return this;
        }

        // Range slicing copies the array, so the prefix does not share storage with this path.
        return depth <= 0 || _indices is null ? StoragePath.Root : new StoragePath(_indices[..depth]);
    }

    /// <summary>
    /// Returns the parent of this node (one level up); the freezer for a level-1 node.
    /// </summary>
    public StoragePath Parent => Depth == 0 ? StoragePath.Root : Truncate(Depth - 1);

    /// <summary>
    /// The index of the deepest selected level, 0 for the freezer itself.
    /// </summary>
    public int Last => Depth == 0 ? 0 : _indices![^1];

    /// <summary>
    /// Whether this path is a prefix of another path (at most as many levels, same indices).
    /// </summary>
    public bool IsPrefixOf(StoragePath other)
    {
        if (Depth > other.Depth)
        {
            return false;
        }

        for (var level = 1; level <= Depth; level++)
        {
            if (this[level] != other[level])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Re-bases a path found below <paramref name="from"/> onto <paramref name="to"/>.
    /// </summary>
    public StoragePath Rebase(StoragePath from, StoragePath to)
    {
        // Equal depths let the prefix be swapped index for index; e.g. 1.2.3 rebased from 1.2 to
        // 4.5 gives 4.5.3.
        if (from.Depth != to.Depth || !from.IsPrefixOf(this))
        {
            throw new DomainException("path.rebase_invalid", "Cannot rebase a path onto a prefix of a different depth.");
        }

        var indices = this.Indices.ToArray();
        for (var i = 0; i < to.Depth; i++)
        {
            indices[i] = to.Indices[i];
        }

        return StoragePath.Of(indices);
    }

    /// <summary>
    /// Value equality: same depth and same indices (the freezer root equals the freezer root).
    /// </summary>
    public bool Equals(StoragePath other)
    {
        if (Depth != other.Depth)
        {
            return false;
        }

        for (var level = 1; level <= Depth; level++)
        {
            if (this[level] != other[level])
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is StoragePath other && Equals(other);

    /// <summary>
    /// Depth is hashed first, matching Equals, which also compares depth before indices.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Depth);
        foreach (var index in Indices)
        {
            hash.Add(index);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// The root gives an empty string, which TryParse reads back as the root.
    /// </summary>
    public override string ToString() => string.Join('.', Indices);

    public static bool operator ==(StoragePath left, StoragePath right) => left.Equals(right);

    public static bool operator !=(StoragePath left, StoragePath right) => !left.Equals(right);
}
