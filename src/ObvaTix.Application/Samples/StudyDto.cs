namespace ObvaTix.Application.Samples;

/// <summary>
/// Lab study catalogue entry. <c>Name</c> is the PDF/UI-facing wording.
/// </summary>
public sealed record StudyDto(Guid Id, string Code, string Name, int SampleCount, long Version);
