/*
 * Describes one grid cell: its position, row and column, label, disabled flag and optional
 * occupant.
 */
namespace ObvaTix.Application.Storage;

public sealed record CellDto(int Position, int Row, int Column, string Label,
    bool IsDisabled, CellOccupantDto? Occupant);
