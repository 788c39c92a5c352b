using ObvaTix.Domain.Samples;

namespace ObvaTix.Application.Reports;

/// <summary>
/// One sample type with its counts for an overview: how many samples are of this type, how many
/// of them are in a freezer, and how many positions they occupy.
/// </summary>
public sealed record TypeCountDto(Guid SampleTypeId, string Name, string Icon,
    int Samples, int SamplesInFreezers, int Positions);

/// <summary>
/// One movement in a report's recent-activity section: which sample moved, where from and to, when,
/// and who did it.
/// </summary>
public sealed record ActivityDto(
    DateTime OccurredUtc,
    MovementKind Kind,
    Guid SampleId,
    long SampleNumber,
    string SampleName,
    string FromLocation,
    string ToLocation,
    string UserName);
