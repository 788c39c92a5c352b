using System.Globalization;
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Printing;

/// <summary>
/// A named generator of unique numeric barcode values: assigns an optional prefix, a zero-padded
/// next value, and (optionally) assigns the next value automatically when a sample is saved without one.
/// </summary>
public sealed class BarcodeSequence : AuditedEntity
{
    /// <summary>Name of the sequence shown when the app has a single one.</summary>
    public const string DefaultName = "default";

    private BarcodeSequence()
    {
        // Parameterless constructor for materialization; other fields keep their defaults.
        Name = DefaultName;
    }

    public BarcodeSequence(string name, string? prefix, long nextValue, int padding, bool autoAssign)
    {
        Name = Guard.RequiredText(name, nameof(name), 32);
        Configure(prefix, nextValue, padding, autoAssign);
    }

    /// <summary>The sequence's name (also its identity for the configuration row).</summary>
    public string Name { get; private set; }

    /// <summary>Optional prefix of the generated barcodes; null for a plain number.</summary>
    public string? Prefix { get; private set; }

    /// <summary>Numeric part of the next barcode; advanced as barcodes are generated.</summary>
    public long NextValue { get; private set; }

    /// <summary>Zero padding of the numeric part; 0 means no padding.</summary>
    public int Padding { get; private set; }

    /// <summary>When true, a sample saved without a barcode gets the next one automatically.</summary>
    public bool AutoAssign { get; private set; }

    public void Configure(string? prefix, long nextValue, int padding, bool autoAssign)
    {
        Prefix = Guard.OptionalText(prefix, nameof(prefix), Limits.BarcodePrefixMax);
        if (nextValue < 0)
        {
            throw new DomainException("nextValue.invalid", "The next barcode value cannot be negative.");
        }
        NextValue = nextValue;
        // A padding of at most 18 fits the 19-digit maximum of a long.
        Padding = Guard.InRange(padding, nameof(padding), 0, 18);
        AutoAssign = autoAssign;
    }

    /// <summary>The barcode the next call to <see cref="Take"/> would return, without consuming it.</summary>
    public string Peek() => Format(NextValue);

    /// <summary>Returns the next barcode and advances the sequence.</summary>
    public string Take()
    {
        var barcode = Format(NextValue);
        // Only advances the in-memory value; callers must persist it so the same barcode is not
        // issued twice, and the increment can overflow at long.MaxValue.
        NextValue += 1;
        return barcode;
    }

    private string Format(long value) =>
        (Prefix ?? string.Empty) + value.ToString(new string('0', Math.Max(Padding, 1)), CultureInfo.InvariantCulture);
}
