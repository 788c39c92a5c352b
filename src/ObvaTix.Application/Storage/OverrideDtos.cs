using ObvaTix.Domain.Storage;

namespace ObvaTix.Application.Storage;

/// <summary>A node with a default-size override.</summary>
public sealed record OverrideDto(Guid Id, string Path, int Level, int ChildCount, int DefaultChildCount, string Description);

/// <summary>Request body for a per-node child-count override.</summary>
public sealed record SetOverrideRequest(string Path, int ChildCount);

/// <summary>One segment of a node path.</summary>
public sealed record PathSegmentDto(int Depth, string LevelName, int Index, string Label);

/// <summary>One sub-container of a node.</summary>
public sealed record NodeChildDto(int Index, string Path, string Label, string? CustomLabel, int ChildCount, bool HasOverride, long BoxSlots, int OccupiedPositions);

/// <summary>One slot of the box deck.</summary>
public sealed record BoxSlotDto(int Slot, Guid? BoxId, string Name, Guid BoxTypeId, string BoxTypeName, int Rows, int Columns, int Capacity, int Occupied, CoordinateScheme Scheme, bool IsFavorite);
