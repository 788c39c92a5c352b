using System;
using System.Collections.Generic;
using ObvaTix.Domain.Storage;

namespace ObvaTix.Application.Storage;

/// <summary>
/// Everything the browser grid needs for one box.
/// </summary>
public sealed record BoxDto(
    Guid Id,
    Guid FreezerId,
    string FreezerName,
    string Path,
    int Slot,
    string Name,
    string? CustomName,
    Guid BoxTypeId,
    string BoxTypeName,
    int Rows,
    int Columns,
    int Capacity,
    int Occupied,
    CoordinateScheme Scheme,
    IReadOnlyList<string> ColumnLabels,
    IReadOnlyList<string> RowLabels,
    IReadOnlyList<PathSegmentDto> Breadcrumbs,
    bool IsFavorite,
    long Version,
    IReadOnlyList<CellDto> Cells);
