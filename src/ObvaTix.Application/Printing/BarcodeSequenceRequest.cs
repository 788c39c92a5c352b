namespace ObvaTix.Application.Printing;

/// <summary>Requête de mise à jour de la séquence.</summary>
public sealed record BarcodeSequenceRequest(
    string? Prefix,
    long NextValue,
    int Padding,
    bool AutoAssign,
    long? Version = null);
