/*
 * Loads the embedded JSON catalogue of predefined sample types once per process and maps its raw
 * records into SampleTypeTemplateDto objects with FieldRequest lists. GetTemplates returns the
 * same cached list on every call, and Load runs only when the Lazy value is first read.
 */
using System.Reflection;
using System.Text.Json;
using ObvaTix.Application.Samples;
using ObvaTix.Domain.Samples;

namespace ObvaTix.Infrastructure.Seed;

/// <summary>
/// Catálogo de plantillas clínicas, embebido como recurso en el ensamblado. Se parsea
/// una sola vez y se cachea — el catálogo es estático para toda la vida del proceso.
/// </summary>
public sealed class SampleTypeTemplateProvider : ISampleTypeTemplateProvider
{
    /// <summary>
    /// Default Lazy mode runs Load at most once, even when the first calls arrive at the same time;
    /// an exception from Load is cached and rethrown on later reads.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SampleTypeTemplateDto>> Templates = new(Load);

    public IReadOnlyList<SampleTypeTemplateDto> GetTemplates() => Templates.Value;

    private static IReadOnlyList<SampleTypeTemplateDto> Load()
    {
        using var stream = typeof(SampleTypeTemplateProvider).Assembly
            .GetManifestResourceStream("ObvaTix.Seed.predefined_sample_types.json")
            ?? throw new InvalidOperationException("Embedded sample type templates not found.");

        // Web defaults make property names case-insensitive, and a JSON null body yields an empty
        // catalogue.
        var raw = JsonSerializer.Deserialize<List<RawTemplate>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                  ?? new List<RawTemplate>();

        // Unknown field type numbers fall back to Text, and Values such as "Yes; No;" become
        // ["Yes","No"]; a Choice, List or Radio field left with no options is downgraded to Text.
        return raw.Select(t => new SampleTypeTemplateDto(
                Slug(t.Name ?? t.Comment ?? "template"),
                t.Name ?? t.Comment ?? "Template",
                t.Icon ?? "vial",
                t.Fields.Select(f => new FieldRequest(
                    f.Name,
                    Enum.IsDefined(typeof(FieldType), f.FieldType) ? (FieldType)f.FieldType : FieldType.Text,
                    string.IsNullOrWhiteSpace(f.Values) ? null : f.Values.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    DefaultValue: null,
                    IsRequired: false,
                    IsActive: true))
                .Select(f => f.FieldType is FieldType.Choice or FieldType.List or FieldType.Radio && (f.Options is null || f.Options.Count == 0)
                    ? f with { FieldType = FieldType.Text, Options = null }
                    : f)
                .ToList()))
            .ToList();
    }

    /// <summary>
    /// Non-alphanumeric characters become dashes and only the outer dashes are trimmed, so "Blood
    /// Test" gives "blood-test".
    /// </summary>
    private static string Slug(string name) => new string(name.ToLowerInvariant()
        .Select(c => char.IsLetterOrDigit(c) ? c : '-')
        .ToArray()).Trim('-');

    private sealed record RawTemplate(int LegacyId, string? Comment, string? Name, string? Icon, List<RawField> Fields);
    private sealed record RawField(string Name, int FieldType, string? Values);
}
