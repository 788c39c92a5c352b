using ObvaTix.Domain.Storage;

namespace ObvaTix.Application.Storage;

/// <summary>A saved bookmark to a box, with the box's rendered location.</summary>
public sealed record FavoriteDto(Guid Id, Guid BoxId, string Name, string Location, DateTime CreatedUtc);

/// <summary>Request to bookmark a box under a given name.</summary>
public sealed record CreateFavoriteRequest(Guid BoxId, string Name);

/// <summary>Request to give an existing bookmark a new name.</summary>
public sealed record RenameFavoriteRequest(string Name);

/// <summary>A box's place in a freezer, with its path split into segments for rendering.</summary>
public sealed record LocationDto(Guid FreezerId, string FreezerName, string Path,
    IReadOnlyList<PathSegmentDto> Segments, Guid BoxId, string BoxName, int Slot,
    int Position, string? PositionLabel, string Text);

/// <summary>
/// The catalog option lists and coordinate schemes a client needs to build
/// its own entry forms.
/// </summary>
public sealed record CatalogsDto(
    IReadOnlyList<string> LevelNames,
    IReadOnlyList<string> ContainerKinds,
    IReadOnlyList<CoordinateSchemeDto> CoordinateSchemes);

/// <summary>
/// One coordinate scheme with its display name and an <see cref="Example"/> rendering,
/// usable as an input prompt.
/// </summary>
public sealed record CoordinateSchemeDto(CoordinateScheme Scheme, string Name, string Example);
