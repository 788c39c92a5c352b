/*
 * Carries the settings for exporting samples of one required sample type, with optional freezer
 * and owner filters.
 */
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;

namespace ObvaTix.Application.DataExchange;

/// <summary>
/// Defaults: positions, fields and headers are on, metadata is off, and the format is CSV.
/// </summary>
public sealed record ExportRequest(
    Guid SampleTypeId,
    Guid? FreezerId         = null,
    bool   NotInFreezer     = false,
    Guid? OwnerId           = null,
    bool   IncludePositions = true,
    bool   IncludeFields    = true,
    bool   IncludeHeaders   = true,
    bool   IncludeMetadata  = false,
    ExportFormat Format     = ExportFormat.Csv,
    CoordinateScheme? Scheme       = null,
    DateFormatStyle? DateFormat    = null);
