/*
 * Immutable records describing a freezer to callers: FreezerDto nests its level list and a
 * FreezerStatsDto, and FreezerSaveResultDto pairs that snapshot with any warning messages from a
 * save.
 */
using ObvaTix.Domain.Storage;

namespace ObvaTix.Application.Storage;

public sealed record FreezerDto(
    Guid Id,
    int DisplayNumber,
    string Name,
    string Description,
    string? Location,
    decimal? TemperatureCelsius,
    string ContainerKind,
    IReadOnlyList<LevelDto> Levels,
    int BoxesPerNode,
    Guid DefaultBoxTypeId,
    string DefaultBoxTypeName,
    CoordinateScheme DefaultScheme,
    FreezerStatsDto Stats,
    int OverrideCount,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    long Version);

/// <summary>
/// Capacity totals are long while the observed counts are int.
/// </summary>
public sealed record FreezerStatsDto(
    long BoxSlots,
    int MaterializedBoxes,
    long PositionCapacity,
    int OccupiedPositions,
    int DistinctSamples,
    double UtilizationPercent);

public sealed record FreezerSaveResultDto(
    FreezerDto Freezer,
    IReadOnlyList<string> Warnings);
