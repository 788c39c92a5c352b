namespace ObvaTix.Application.Samples;

/// <summary>
/// Provides the sample-type templates.
/// </summary>
public interface ISampleTypeTemplateProvider
{
    /// <summary>Returns all sample-type templates.</summary>
    IReadOnlyList<SampleTypeTemplateDto> GetTemplates();
}
