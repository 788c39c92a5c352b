/*
 * Describes one sample placed in a storage cell: its identity, type, owner, who placed it and
 * when, and flags for whether it may be edited or removed.
 */
using System;

namespace ObvaTix.Application.Storage;

public sealed record CellOccupantDto(
    Guid PlacementId,
    Guid SampleId,
    long SampleNumber,
    string SampleName,
    string? Description,
    string? Barcode,
    Guid SampleTypeId,
    string SampleTypeName,
    string SampleTypeIcon,
    Guid OwnerId,
    string OwnerName,
    Guid PlacedById,
    string PlacedByName,
    DateTime PlacedUtc,
    bool IsPrivate,
    bool CanEdit,
    bool CanRemove);
