/*
 * Immutable record carrying what a caller supplies to create a sample, including optional field
 * values, box positions and ticket data.
 */
using System.Text.Json;
using ObvaTix.Domain.Audit;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Samples;

/// <summary>
/// Only SampleTypeId and Name must be passed; every other argument defaults to null, or false for
/// IsPrivate.
/// </summary>
public sealed record CreateSampleRequest(
    Guid SampleTypeId,
    string Name,
    string? Description = null,
    string? Barcode = null,
    bool IsPrivate = false,
    IReadOnlyDictionary<Guid, string>? Fields = null,
    Guid? BoxId = null,
    IReadOnlyList<int>? Positions = null,
    Guid? OwnerId = null,
    TicketDataDto? Ticket = null);
