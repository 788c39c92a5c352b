/*
 * Declares behaviour-free records: a query whose parameters all default to null or false, so
 * callers set only the filters they need, a movement entry, and a quick-search result pairing a
 * total with its items.
 */
using ObvaTix.Domain.Samples;

namespace ObvaTix.Application.Samples;

/// <summary>Filtr a hledání vzorků.</summary>
public sealed record SampleQuery(
    string? Q = null,
    Guid? SampleTypeId = null,
    Guid? OwnerId = null,
    Guid? PlacedById = null,
    Guid? FreezerId = null,
    string? Path = null,
    Guid? BoxId = null,
    bool? InFreezer = null,
    DateTime? CreatedFrom = null,
    DateTime? CreatedTo = null,
    bool IncludeDeleted = false,
    string? Sort = null);

/// <summary>
/// Both the source and target sides carry a nullable box id, position and location text, so either
/// side can be absent.
/// </summary>
public sealed record MovementDto(
    Guid Id,
    MovementKind Kind,
    Guid? FromBoxId,
    int? FromPosition,
    string? FromLocation,
    Guid? ToBoxId,
    int? ToPosition,
    string? ToLocation,
    Guid? UserId,
    string? UserName,
    DateTime OccurredUtc,
    string? Note);

/// <summary>
/// Výsledek rychlého vyhledávání.
/// </summary>
public sealed record QuickSearchResultDto(
    string Query,
    bool ExactMatch,
    int Total,
    IReadOnlyList<SampleSummaryDto> Items);
