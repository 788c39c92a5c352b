using ObvaTix.Domain.Storage;

namespace ObvaTix.Application.Storage;

/// <summary>Create/update payload for a freezer.</summary>
public sealed record FreezerRequest(
    string Name,
    string Description,
    string Location,
    decimal? TemperatureCelsius,
    string ContainerKind,
    IReadOnlyList<LevelSpec> Levels,
    int BoxesPerNode,
    Guid DefaultBoxTypeId,
    CoordinateScheme DefaultScheme = CoordinateScheme.AlphaNumeric,
    int? DisplayNumber = null,
    long? Version = null);
