/*
 * Kinds of sample movement; numbering starts at 1, so 0 names no kind.
 */
namespace ObvaTix.Domain.Samples;

public enum MovementKind
{
    Placed = 1,
    Moved = 2,
    Removed = 3,
    Relocated = 4,
    Deleted = 5,
    Evicted = 6,
}
