using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// The geometry of a box: a grid of rows by columns whose positions are numbered from 0, row by
/// row, some of which may be disabled (e.g. the corner of a round rack).
/// </summary>
public sealed class BoxType : AuditedEntity
{
    private BoxType()
    {
        Name = string.Empty;
        DisabledPositions = [];
    }

    public BoxType(string name, int rows, int columns, IReadOnlyList<int>? disabledPositions)
    {
        Name = string.Empty;
        DisabledPositions = [];
        Update(name, rows, columns, disabledPositions);
    }

    public string Name { get; private set; }

    /// <summary>Number of rows, 1..32.</summary>
    public int Rows { get; private set; }

    /// <summary>Number of columns, 1..32.</summary>
    public int Columns { get; private set; }

    /// <summary>Positions of the grid that cannot hold a sample, distinct and ascending.</summary>
    public IReadOnlyList<int> DisabledPositions { get; private set; }

    /// <summary>Archived types are hidden from the lists unless asked for.</summary>
    public bool IsArchived { get; private set; }

    /// <summary>Number of positions that can hold a sample: the grid less the disabled positions.</summary>
    public int Capacity => Rows * Columns - DisabledPositions.Count;

    /// <summary>Whether the position lies in the grid and is not disabled.</summary>
    public bool IsUsable(int position) =>
        position >= 0 && position < Rows * Columns && !DisabledPositions.Contains(position);

    /// <summary>
    /// Replaces name and geometry; every disabled position must lie in the new grid, and null counts
    /// as none. Samples already stored are not checked here.
    /// </summary>
    public void Update(string name, int rows, int columns, IReadOnlyList<int>? disabledPositions)
    {
        var newRows = Guard.InRange(rows, nameof(rows), 1, Limits.BoxDimensionMax);
        var newColumns = Guard.InRange(columns, nameof(columns), 1, Limits.BoxDimensionMax);
        var disabled = (disabledPositions ?? []).Distinct().Order().ToList();
        if (disabled.Any(p => p < 0 || p >= newRows * newColumns))
        {
            throw new DomainException("disabledPositions.out_of_range", "Disabled positions must lie within the box grid.");
        }

        Name = Guard.RequiredText(name, nameof(name), Limits.BoxTypeNameMax);
        Rows = newRows;
        Columns = newColumns;
        DisabledPositions = disabled;
    }
}
