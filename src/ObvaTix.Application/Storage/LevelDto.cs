using ObvaTix.Domain.Storage;

namespace ObvaTix.Application.Storage;

/// <summary>
/// One step of a freezer's coordinate space, named after the freezer's own level definitions.
/// </summary>
public sealed record LevelDto(int Depth, string Name, int Count);
