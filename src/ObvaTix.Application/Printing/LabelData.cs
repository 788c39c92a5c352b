namespace ObvaTix.Application.Printing;

/// <summary>
/// What one label shows for a sample; the profile's Include flags decide which parts are printed.
/// </summary>
public sealed record LabelData(
    long Number,
    string Name,
    string? SampleType = null,
    string? Description = null,
    string? Location = null,
    string? Barcode = null);
