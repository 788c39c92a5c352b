using System.Globalization;
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Samples;

/// <summary>Types a sample field can have; drives how the value is entered and validated.</summary>
public enum FieldType
{
    /// <summary>Free text.</summary>
    Text = 0,

    /// <summary>An ISO date (yyyy-MM-dd).</summary>
    Date = 1,

    /// <summary>A number.</summary>
    Number = 2,

    /// <summary>A yes/no value.</summary>
    Checkbox = 3,

    /// <summary>An absolute http(s) URL.</summary>
    Url = 4,

    /// <summary>An absolute http(s) URL to an image, rendered inline.</summary>
    ImageUrl = 8,

    /// <summary>One value among the field's options.</summary>
    Choice = 6,

    /// <summary>One value among the field's options, picked with radio buttons.</summary>
    Radio = 7,

    /// <summary>Several values among the field's options (';'-separated).</summary>
    List = 5,

    /// <summary>Free text over several lines.</summary>
    TextArea = 9
}

/// <summary>
/// One field of a sample type: a text, date, number, list, choices,
/// checkbox, URL... or image URL a <see cref="Sample"/> of that type can be described with.
/// </summary>
public sealed class SampleFieldDefinition : Entity
{
    /// <summary>Maximum number of options a List/Choice/Radio field may have.</summary>
    public const int MaxOptions = Limits.FieldOptionsMaxCount;

    /// <summary>
    /// Not readonly because Update replaces the whole list.
    /// </summary>
    private List<string> _options = [];

    private SampleFieldDefinition()
    {
        Name = string.Empty;
    }

    /// <summary>
    /// Display order is assigned after Update, which does not touch it, so editing a field keeps
    /// its place.
    /// </summary>
    internal SampleFieldDefinition(Guid sampleTypeId, string name, FieldType type,
        IEnumerable<string> options, string? defaultValue, bool isRequired, int displayOrder)
    {
        SampleTypeId = sampleTypeId;
        Name = string.Empty;
        Update(name, type, options, defaultValue, isRequired, isActive: true);
        DisplayOrder = displayOrder;
    }

    public Guid SampleTypeId { get; private set; }

    public string Name { get; private set; }

    public FieldType FieldType { get; private set; }

    /// <summary>Allowed values for List, Choice and Radio fields (trimmed, unique, case-sensitive).</summary>
    public IReadOnlyList<string> Options => _options;

    /// <summary>Normalized default applied to new samples; null when there is none.</summary>
    public string? DefaultValue { get; private set; }

    public bool IsRequired { get; private set; }

    /// <summary>Inactive fields are no longer offered for new values, but keep their stored values.</summary>
    public bool IsActive { get; private set; }

    public int DisplayOrder { get; private set; }

    /// <summary>Whether the field type requires a list of options.</summary>
    public bool HasOptions => FieldType is FieldType.List or FieldType.Choice or FieldType.Radio;

    internal void Update(string name, FieldType type, IEnumerable<string> options,
        string? defaultValue, bool isRequired, bool isActive)
    {
        // Enum values are not contiguous (ImageUrl is 8), so a cast from an unknown integer must
        // be rejected explicitly.
        if (!Enum.IsDefined(type))
        {
            throw new DomainException("fieldType.invalid", "Unknown field type.");
        }
        Name = Guard.RequiredText(name, nameof(name), Limits.FieldNameMax);
        FieldType = type;

        // Options are compared with ordinal, case-sensitive rules, so "Pos" and "pos" are two
        // distinct options.
        var normalizedOptions = (options ?? [])
            .Select(o => o.Trim())
            .Where(o => o.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // ';' is forbidden because List values are stored joined with ';'.
        if (normalizedOptions.Count > MaxOptions
            || normalizedOptions.Any(o => o.Length > Limits.FieldOptionMax || o.Contains(';')))
        {
            throw new DomainException("options.invalid",
                $"At most {MaxOptions} options of up to 128 characters, without ';'.");
        }
        if (HasOptionsFor(type) && normalizedOptions.Count == 0)
        {
            throw new DomainException("options.required", "List, Choice and Radio fields need at least one option.");
        }

        // Option-less types drop any options passed in, so switching a field to Text clears them.
        _options = HasOptionsFor(type) ? normalizedOptions : [];
        IsRequired = isRequired;
        IsActive = isActive;
        // The default is normalized only after FieldType and the options are set, because
        // normalization depends on both; an invalid default throws.
        DefaultValue = null;
        if (!string.IsNullOrWhiteSpace(defaultValue))
        {
            DefaultValue = Normalize(defaultValue);
        }
    }

    internal void SetDisplayOrder(int order) => DisplayOrder = order;

    /// <summary>
    /// Normalizes a raw input value for this field (ISO dates, yes/no text, options, validated URLs).
    /// Throws <see cref="DomainException"/> when the value does not conform to the field's type.
    /// A null/empty input is the "no value" marker and normalizes to null.
    /// </summary>
    public string? Normalize(string? raw)
    {
        if (!TryNormalize(raw, out var normalized, out var error))
        {
            throw new DomainException("fieldValue.invalid", $"Field '{Name}': {error}");
        }
        return normalized;
    }

    /// <summary>Non-throwing variant of <see cref="Normalize"/> used by data imports to report rows.</summary>
    public bool TryNormalize(string? raw, out string? normalized, out string? error)
    {
        normalized = null;
        error = null;
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            // Null, empty and whitespace input all succeed with a null result, meaning the value
            // is cleared.
            return true;
        }
        if (value.Length > Limits.FieldValueMax)
        {
            error = "value must be at most 4000 characters.";
            return false;
        }

        switch (FieldType)
        {
            case FieldType.Date:
                if (!TryParseIsoDate(value, out var date))
                {
                    error = "date must use the ISO format yyyy-MM-dd.";
                    return false;
                }
                // Reformats the accepted variants to canonical form, e.g. "2024/3/5" ->
                // "2024-03-05".
                normalized = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return true;

            case FieldType.Checkbox:
                if (!TryParseBool(value, out var flag))
                {
                    error = "checkbox value must be true or false.";
                    return false;
                }
                normalized = flag ? "true" : "false";
                return true;

            case FieldType.List:
                // Empty and duplicate entries are dropped, so "a;;a; b" gives "a;b" when both are
                // options; an input of only separators gives null.
                var values = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                var unknownList = values.Where(v => !_options.Contains(v, StringComparer.Ordinal)).ToList();
                if (unknownList.Count > 0)
                {
                    error = "unknown option(s): " + string.Join(", ", unknownList) + ".";
                    return false;
                }
                normalized = values.Count == 0 ? null : string.Join(';', values);
                return true;

            case FieldType.Choice:
            case FieldType.Radio:
                if (!_options.Contains(value, StringComparer.Ordinal))
                {
                    error = $"'{value}' is not one of the allowed options.";
                    return false;
                }
                normalized = value;
                return true;

            case FieldType.Url:
            case FieldType.ImageUrl:
                if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    error = "value must be an absolute http(s) URL.";
                    return false;
                }
                // Stores the value as the parsed Uri formats it, which may differ from the input
                // text.
                normalized = uri.ToString();
                return true;

            // Number values are not parsed or validated here, only trimmed.
            default: // Text and Number keep the raw text.
                normalized = value;
                return true;
        }
    }

    /// <summary>Parses an ISO date (yyyy-MM-dd) plus its slash-separated and unpadded variants.</summary>
    public static bool TryParseIsoDate(string value, out DateOnly date) =>
        DateOnly.TryParseExact(value, ["yyyy-MM-dd", "yyyy/MM/dd", "yyyy-M-d", "yyyy/M/d"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// The result is assigned inside each arm; the comparisons only give the return value, true for
    /// the recognized words and false otherwise.
    /// </summary>
    public static bool TryParseBool(string value, out bool result) =>
        (value.Trim().ToLowerInvariant()) switch
        {
            "true" or "yes" or "on" or "checked" or "1" or "x" or "y" => (result = true) == true,
            "false" or "no" or "off" or "0" or "n" or "" => (result = false) != true,
            _ => (result = false) == true
        };

    private static bool HasOptionsFor(FieldType type) =>
        type is FieldType.List or FieldType.Choice or FieldType.Radio;
}
