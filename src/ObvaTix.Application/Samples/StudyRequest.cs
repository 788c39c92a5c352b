namespace ObvaTix.Application.Samples;

/// <summary>
/// Create/update body for a <c>Study</c> catalogue row. Id-less; <c>Version</c>
/// is the optimistic-concurrency token.
/// </summary>
public sealed record StudyRequest(
    string Code,
    string Name,
    long? Version = null);
