namespace ObvaTix.Application.Samples;

/// <summary>
/// Read projection of a <see cref="SampleTypeTemplate"/> for the admin UI gallery.
/// </summary>
public sealed record SampleTypeTemplateDto(
    string Key,
    string Name,
    string Icon,
    IReadOnlyList<FieldRequest> Fields);

/// <summary>
/// Request body that creates a tenant <see cref="SampleType"/> from a curated
/// <see cref="SampleTypeTemplate"/>.
/// </summary>
/// <param name="TemplateKey">The curated template's <c>Key</c> to instantiate.</param>
/// <param name="Name">Optional tenant-facing name override.</param>
public sealed record CreateFromTemplateRequest(
    string TemplateKey,
    string? Name = null);
