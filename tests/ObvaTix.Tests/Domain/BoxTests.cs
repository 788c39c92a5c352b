/*
 * Unit tests for box layout rules. They cover BoxType capacity and usable positions, and the
 * refusal of disabled positions outside the grid. They also check that a box changes type only
 * when its occupied positions stay usable, and how each coordinate scheme labels a zero-based
 * position.
 */
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Storage;

namespace ObvaTix.Tests.Domain;

public class BoxTests
{
    [Theory]
    [InlineData(0, true)]
    [InlineData(4, false)]
    [InlineData(9, false)]
    [InlineData(-1, false)]
    public void BoxType_position_is_usable_inside_the_grid_unless_disabled(int position, bool usable)
    {
        // A 3x3 grid with position 4 disabled twice. Capacity 8 shows the duplicate is counted
        // once, and positions 9 and -1 fall outside the grid.
        var type = new BoxType("3x3", 3, 3, [4, 4]);
        Assert.Equal(8, type.Capacity);
        Assert.Equal(usable, type.IsUsable(position));
    }

    [Fact]
    public void BoxType_rejects_disabled_positions_outside_the_grid()
    {
        Assert.Throws<DomainException>(() => new BoxType("2x2", 2, 2, [4]));
    }

    [Fact]
    public void ChangeType_refuses_a_type_that_cannot_hold_the_occupied_positions()
    {
        var box = new Box(Guid.NewGuid(), StoragePath.Of(1, 2), 3, Guid.NewGuid(), CoordinateScheme.AlphaNumeric);
        var small = new BoxType("2x2", 2, 2, [1]);

        // Position 1 is disabled in the new type, so a box occupying 0 and 1 cannot switch to it.
        // Positions 0 and 3 both fit, and the type then changes.
        Assert.Throws<DomainException>(() => box.ChangeType(small, [0, 1]));
        box.ChangeType(small, [0, 3]);
        Assert.Equal(small.Id, box.BoxTypeId);
    }

    /// <summary>
    /// With 4 columns, position 27 is row 7, column 4, since 27 = 6 * 4 + 3 counted from zero. Each
    /// scheme renders the row and column as numbers or letters, with G and D as the 7th and 4th
    /// letters. Numeric just adds one, so 30 becomes 31.
    /// </summary>
    [Theory]
    [InlineData(CoordinateScheme.Numeric, 30, "31")]
    [InlineData(CoordinateScheme.NumericNumeric, 27, "7 / 4")]
    [InlineData(CoordinateScheme.AlphaNumeric, 27, "G4")]
    [InlineData(CoordinateScheme.NumericAlpha, 27, "7D")]
    [InlineData(CoordinateScheme.AlphaAlpha, 27, "GD")]
    public void Format_labels_a_position_row_first_per_scheme(CoordinateScheme scheme, int position, string label)
    {
        Assert.Equal(label, BoxPositionFormatter.Format(position, 4, scheme));
    }

    [Fact]
    public void Letters_continue_past_Z()
    {
        // With 3 columns, 26 * 3 + 1 = 79 is row 27, column 2. Row 27 is written AA, after Z.
        Assert.Equal("AA2", BoxPositionFormatter.Format(26 * 3 + 1, 3, CoordinateScheme.AlphaNumeric));
    }
}
