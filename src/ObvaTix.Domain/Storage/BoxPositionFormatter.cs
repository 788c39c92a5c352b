using System.Globalization;

namespace ObvaTix.Domain.Storage;

/// <summary>
/// Labels box positions by <see cref="CoordinateScheme"/>. Positions are 0-based and run row by
/// row; rows and columns are shown from 1 (or A), letters going on A..Z, AA, AB...
/// </summary>
public static class BoxPositionFormatter
{
    /// <summary>
    /// The label of a position: "31" (Numeric, the running number), "7 / 4" (NumericNumeric), "G4"
    /// (AlphaNumeric), "7D" (NumericAlpha) or "GD" (AlphaAlpha), row first.
    /// </summary>
    public static string Format(int position, int columns, CoordinateScheme scheme)
    {
        var row = RowLabel(position / columns, scheme);
        var column = ColumnLabel(position % columns, scheme);
        return scheme switch
        {
            CoordinateScheme.Numeric => Number(position),
            CoordinateScheme.NumericNumeric => row + " / " + column,
            _ => row + column,
        };
    }

    /// <summary>Label of a 0-based row: a letter in AlphaNumeric and AlphaAlpha, else a number.</summary>
    public static string RowLabel(int row, CoordinateScheme scheme) =>
        scheme is CoordinateScheme.AlphaNumeric or CoordinateScheme.AlphaAlpha ? Letters(row) : Number(row);

    /// <summary>Label of a 0-based column: a letter in NumericAlpha and AlphaAlpha, else a number.</summary>
    public static string ColumnLabel(int column, CoordinateScheme scheme) =>
        scheme is CoordinateScheme.NumericAlpha or CoordinateScheme.AlphaAlpha ? Letters(column) : Number(column);

    private static string Number(int index) => (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>0 -> A, 25 -> Z, 26 -> AA.</summary>
    private static string Letters(int index) =>
        (index >= 26 ? Letters(index / 26 - 1) : string.Empty) + (char)('A' + index % 26);
}
