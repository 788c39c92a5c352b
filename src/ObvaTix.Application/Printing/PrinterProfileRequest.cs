/*
 * Immutable request describing a printer profile: its name, driver, target, label width and
 * height, and which label fields to include.
 */
using ObvaTix.Domain.Printing;

namespace ObvaTix.Application.Printing;

/// <summary>
/// Name, barcode and barcode text are included by default, while the other Include flags and
/// IsDefault start false; RawTemplate and Version stay null unless supplied.
/// </summary>
public sealed record PrinterProfileRequest(
    string Name,
    PrinterDriver Driver,
    string Target,
    bool AutoPrintOnCreate,
    decimal LabelWidthMm,
    decimal LabelHeightMm,
    bool IncludeName = true,
    bool IncludeDescription = false,
    bool IncludeBarcode = true,
    bool IncludeBarcodeText = true,
    bool IncludeSampleType = false,
    bool IncludeLocation = false,
    string? RawTemplate = null,
    bool IsDefault = false,
    long? Version = null);
