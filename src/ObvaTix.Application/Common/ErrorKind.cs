namespace ObvaTix.Application.Common;

/// <summary>The category of an expected failure.</summary>
public enum ErrorKind
{
    /// <summary>
    /// Numbers are explicit so the stored or sent values stay fixed if members are reordered.
    /// </summary>
    Validation = 0,
    NotFound = 1,
    Conflict = 2,
    Forbidden = 3,
    Unauthorized = 4,
    PreconditionFailed = 5,
    Unavailable = 6,
}
