namespace ObvaTix.Domain.Storage;

/// <summary>
/// How a box's positions are labelled on screen.
/// </summary>
public enum CoordinateScheme
{
    /// <summary>
    /// Starts at 1, so a default 0 matches no scheme.
    /// </summary>
    Numeric = 1,
    NumericNumeric = 2,
    AlphaNumeric = 3,
    NumericAlpha = 4,
    AlphaAlpha = 5,
}
