/*
 * Immutable records for a placement report: the filter criteria a query takes, the shape of each
 * result row, and the titled table that wraps those rows.
 */
using System;
using System.Collections.Generic;

namespace ObvaTix.Application.Reports;

/// <summary>
/// Every parameter has a default, so callers can name only the criteria they set.
/// </summary>
public sealed record ReportFilter(
    DateTime? From = null,
    DateTime? To = null,
    Guid? UserId = null,
    Guid? OwnerId = null,
    Guid? SampleTypeId = null,
    Guid? FreezerId = null,
    Guid? BoxId = null,
    bool IncludeFields = false,
    bool IncludeUnplaced = false);

public sealed record PlacementRowDto(
    Guid SampleId,
    long SampleNumber,
    string? SampleName,
    string? Description,
    string? Barcode,
    string SampleType,
    string? Owner,
    string? PlacedBy,
    DateTime? PlacedUtc,
    DateTime CreatedUtc,
    string? Freezer,
    IReadOnlyList<string>? Levels,
    string? Box,
    string? Position,
    string Location,
    IReadOnlyDictionary<string, string>? Fields);

/// <summary>
/// Total is stored apart from Rows, so nothing here makes it equal Rows.Count.
/// </summary>
public sealed record TabularReportDto(
    string Title,
    int Total,
    IReadOnlyList<PlacementRowDto> Rows);
