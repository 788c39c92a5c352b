/*
 * Holds a label printer's settings: driver, target, label size, which sample details appear on a
 * label, and an optional raw command template. The constructor sets the defaults and names the
 * profile through Rename. Configure checks the driver, label size and template requirement before
 * it assigns anything, then replaces every setting in one call. IsDefault changes only through
 * SetDefault, which sets this profile's flag alone.
 */
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Printing;

/// <summary>
/// Pdf is value 0, the enum default.
/// </summary>
public enum PrinterDriver
{
    Pdf = 0,

    /// <summary>Send the configured raw commands straight to the printer or queue.</summary>
    RawCommands = 1,
}

/// <summary>
/// A label printer (or the PDF preview target). Sizes are in millimetres.
/// </summary>
public sealed class PrinterProfile : AuditedEntity
{
    /// <summary>
    /// The parameterless constructor only makes Name non-null; every other setting keeps its type
    /// default.
    /// </summary>
    private PrinterProfile()
    {
        Name = string.Empty;
    }

    public PrinterProfile(string name, PrinterDriver driver)
    {
        // Name is given a non-null value before Rename validates it; if Rename throws, the
        // constructor fails.
        Name = string.Empty;
        Driver = driver;
        LabelWidthMm = 50;
        LabelHeightMm = 25;
        // Description, sample type, location, AutoPrintOnCreate and IsDefault start false, and
        // Target and RawTemplate start null.
        IncludeName = IncludeBarcode = IncludeBarcodeText = true;
        Rename(name);
    }

    public string Name { get; private set; }
    public PrinterDriver Driver { get; private set; }
    public string? Target { get; private set; }   // printer name / raw queue name
    public bool IsDefault { get; private set; }
    public bool AutoPrintOnCreate { get; private set; }
    public decimal LabelWidthMm { get; private set; }
    public decimal LabelHeightMm { get; private set; }
    public bool IncludeName { get; private set; }
    public bool IncludeDescription { get; private set; }
    public bool IncludeBarcode { get; private set; }
    public bool IncludeBarcodeText { get; private set; }
    public bool IncludeSampleType { get; private set; }
    public bool IncludeLocation { get; private set; }
    public string? RawTemplate { get; private set; }

    public void Rename(string name)
    {
        Name = Guard.RequiredText(name, nameof(name), Limits.PrinterNameMax);
    }

    public void Configure(PrinterDriver driver, string? target, bool autoPrintOnCreate,
        decimal labelWidthMm, decimal labelHeightMm,
        bool includeName, bool includeDescription, bool includeBarcode,
        bool includeBarcodeText, bool includeSampleType, bool includeLocation,
        string? rawTemplate)
    {
        // Rejects values cast from integers with no named member, such as (PrinterDriver)7.
        if (!Enum.IsDefined(driver))
        {
            throw new DomainException("driver.invalid", "Unknown printer driver.");
        }

        // Both ranges are inclusive: width runs from 10 to 300 mm and height from 5 to 300 mm. A
        // 9.5 mm width is rejected, and 300 × 300 is accepted.
        if (labelWidthMm is < 10 or > 300 || labelHeightMm is < 5 or > 300)
        {
            throw new DomainException("label.size", "Label size must be between 10x5 and 300x300 mm.");
        }

        // A whitespace-only template counts as missing for raw command profiles; the check comes
        // before any field is changed.
        if (driver == PrinterDriver.RawCommands && string.IsNullOrWhiteSpace(rawTemplate))
        {
            throw new DomainException("rawTemplate.required", "Raw command profiles need a template.");
        }

        Driver = driver;
        // Target is trimmed, blank becomes null, and text longer than 256 characters throws.
        Target = Guard.OptionalText(target, nameof(target), Limits.PrinterTargetMax);
        AutoPrintOnCreate = autoPrintOnCreate;
        LabelWidthMm = labelWidthMm;
        LabelHeightMm = labelHeightMm;
        IncludeName = includeName;
        IncludeDescription = includeDescription;
        IncludeBarcode = includeBarcode;
        IncludeBarcodeText = includeBarcodeText;
        IncludeSampleType = includeSampleType;
        IncludeLocation = includeLocation;
        // The template is trimmed and limited to 4000 characters. A Pdf profile keeps any template
        // it is given, and a blank template is stored as null.
        RawTemplate = Guard.OptionalText(rawTemplate, nameof(rawTemplate), Limits.RawTemplateMax);
    }

    public void SetDefault(bool isDefault)
    {
        IsDefault = isDefault;
    }
}
