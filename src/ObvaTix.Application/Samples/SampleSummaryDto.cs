/*
 * Immutable summary of a sample that carries type and owner names alongside their ids, a placement
 * count, and a nullable first location and ticket.
 */
using ObvaTix.Application.Storage;

namespace ObvaTix.Application.Samples;

public sealed record SampleSummaryDto(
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
    DateTime CreatedUtc,
    int PlacementCount,
    LocationDto? FirstLocation,
    TicketDataDto? Ticket);
