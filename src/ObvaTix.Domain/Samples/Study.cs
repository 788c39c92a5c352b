using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Samples;

/// <summary>
/// A study that can be ordered on a sample (for example HBsAg or Anti-HCV).
/// </summary>
public sealed class Study : AuditedEntity
{
    private Study()
    {
        Code = string.Empty;
        Name = string.Empty;
    }

    public Study(string code, string name)
    {
        Code = string.Empty;
        Name = string.Empty;
        Update(code, name);
    }

    /// <summary>Short code identifying the study (e.g. HBsAg), serialized on the sample's studies.</summary>
    public string Code { get; private set; }

    public string Name { get; private set; }

    public void Update(string code, string name)
    {
        // The name falls back to the normalized code when none is given.
        Code = NormalizeCode(code);
        Name = Guard.OptionalText(name, nameof(name), Limits.StudyNameMax) ?? Code;
    }

    /// <summary>Trims and uppercases a code into its canonical form; throws on an empty one.</summary>
    public static string NormalizeCode(string code)
    {
        // Uppercases with the invariant culture so codes compare the same everywhere; this is the
        // form Sample stores.
        var normalized = Guard.RequiredText(code, nameof(code), Limits.StudyCodeMax).ToUpperInvariant();
        // ';' is rejected because a sample's study codes are joined with it.
        if (normalized.Contains(';'))
        {
            throw new DomainException("code.invalid", "Study codes cannot contain ';'.");
        }
        return normalized;
    }
}
