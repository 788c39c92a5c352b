using ObvaTix.Domain.Printing;

namespace ObvaTix.Application.Printing;

/// <summary>Read model pour un <see cref="PrinterProfile"/>.</summary>
public sealed record PrinterProfileDto(
    Guid Id,
    string Name,
    PrinterDriver Driver,
    string Target,
    bool IsDefault,
    bool AutoPrintOnCreate,
    decimal LabelWidthMm,
    decimal LabelHeightMm,
    bool IncludeName,
    bool IncludeDescription,
    bool IncludeBarcode,
    bool IncludeBarcodeText,
    bool IncludeSampleType,
    bool IncludeLocation,
    string? RawTemplate,
    long Version);
