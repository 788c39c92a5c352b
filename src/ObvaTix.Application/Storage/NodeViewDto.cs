/*
 * Describes one freezer storage node for display: its path and depth, whether it is a leaf, its
 * label, plus breadcrumb segments, child nodes and box slots.
 */
using System.Collections.Generic;

namespace ObvaTix.Application.Storage;

public sealed record NodeViewDto(
    Guid FreezerId,
    string FreezerName,
    string Path,
    int Depth,
    bool IsLeaf,
    string Label,
    string ChildLevelName,
    bool HasOverride,
    IReadOnlyList<PathSegmentDto> Breadcrumbs,
    IReadOnlyList<NodeChildDto> Children,
    IReadOnlyList<BoxSlotDto> Boxes);
