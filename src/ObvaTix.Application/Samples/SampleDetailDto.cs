/*
 * Immutable record giving the full read view of one sample: its type, owner, flags, field values,
 * placements, audit details and ticket data.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Samples;

/// <summary>
/// No member has a default and Ticket is non-nullable, so every value must be supplied when the
/// record is built.
/// </summary>
public sealed record SampleDetailDto(
    Guid Id,
    long SampleNumber,
    string Name,
    string? Description,
    string? Barcode,
    Guid SampleTypeId,
    string SampleTypeName,
    string? SampleTypeIcon,
    Guid OwnerId,
    string OwnerName,
    bool IsPrivate,
    bool IsDeleted,
    bool FieldsHidden,
    IReadOnlyList<FieldValueDto> Fields,
    IReadOnlyList<PlacementDto> Placements,
    bool CanEdit,
    DateTime CreatedUtc,
    string CreatedByName,
    DateTime UpdatedUtc,
    long Version,
    TicketDataDto Ticket);
