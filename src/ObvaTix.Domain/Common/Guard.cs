/*
 * Validation helpers that either return a normalised value or throw DomainException. The exception
 * code is the field name plus ".required", ".too_long" or ".out_of_range". Text is trimmed before
 * it is checked, so length limits apply to the trimmed value.
 */
namespace ObvaTix.Domain.Common;

/// <summary>Small validation helpers shared by entity constructors.</summary>
public static class Guard
{
    public static string RequiredText(string? value, string field, int maxLength)
    {
        string? trimmed = value?.Trim();
        // Whitespace-only input trims to empty and is rejected just like null.
        if (string.IsNullOrEmpty(trimmed))
        {
            throw new DomainException(field + ".required", "'" + field + "' is required.");
        }

        // The length is measured after trimming. With maxLength 3, "  abc  " becomes "abc" and
        // passes.
        if (trimmed.Length > maxLength)
        {
            throw new DomainException(field + ".too_long",
                $"'{field}' must be at most {maxLength} characters.");
        }

        return trimmed;
    }

    public static string? OptionalText(string? value, string field, int maxLength)
    {
        string? trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank optional text becomes null rather than an empty string.
            return null;
        }

        if (trimmed.Length > maxLength)
        {
            throw new DomainException(field + ".too_long",
                $"'{field}' must be at most {maxLength} characters.");
        }

        return trimmed;
    }

    public static int InRange(int value, string field, int min, int max)
    {
        // Both bounds are inclusive, so InRange(5, "x", 1, 5) returns 5 and InRange(6, "x", 1, 5)
        // throws.
        if (value < min || value > max)
        {
            throw new DomainException(field + ".out_of_range",
                $"'{field}' must be between {min} and {max}.");
        }

        return value;
    }

    public static Guid NotEmpty(Guid value, string field)
    {
        if (value == Guid.Empty)
        {
            throw new DomainException(field + ".required", "'" + field + "' is required.");
        }

        return value;
    }

    /// <summary>Normalises to UTC; values of unspecified kind are taken as UTC.</summary>
    public static DateTime Utc(DateTime value)
    {
        // A Local value is converted using the machine's time zone. An Unspecified value is only
        // relabelled, not shifted, so 10:00 Unspecified becomes 10:00 UTC.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
    }
}
