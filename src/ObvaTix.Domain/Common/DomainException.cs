namespace ObvaTix.Domain.Common;

/// <summary>
/// Raised when a request violates a domain rule.
/// </summary>
public class DomainException : Exception
{
    /// <summary>
    /// The code is kept apart from the message so callers can match on it; Guard builds codes as
    /// field plus ".required", ".too_long" or ".out_of_range".
    /// </summary>
    public DomainException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>Stable machine-readable key (e.g. "barcode.invalid").</summary>
    public string Code { get; }
}
