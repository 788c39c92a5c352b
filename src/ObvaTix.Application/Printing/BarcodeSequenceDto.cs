namespace ObvaTix.Application.Printing;

/// <summary>Read model de la séquence de codes-barres.</summary>
public sealed record BarcodeSequenceDto(
    string? Prefix,
    long NextValue,
    int Padding,
    bool AutoAssign,
    string Preview,
    long Version);
