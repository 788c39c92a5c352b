/*
 * Immutable record for one box placement: slot position, who placed it, UTC time, location and a
 * removal flag.
 */
using ObvaTix.Application.Storage;

namespace ObvaTix.Application.Samples;

public sealed record PlacementDto(
    Guid Id,
    Guid BoxId,
    int Position,
    Guid PlacedById,
    string PlacedByName,
    DateTime PlacedUtc,
    LocationDto Location,
    bool CanRemove);
