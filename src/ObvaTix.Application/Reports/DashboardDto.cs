using ObvaTix.Application.Storage;

namespace ObvaTix.Application.Reports;

/// <summary>
/// The dashboard overview: inventory counters, per-freezer utilization, breakdowns and
/// recent operational activity.
/// </summary>
public sealed record DashboardDto(
    int FreezerCount,
    int MaterializedBoxes,
    long BoxSlots,
    int SampleCount,
    int SamplesInFreezers,
    int SamplesNotInFreezers,
    int OccupiedPositions,
    long PositionCapacity,
    double UtilizationPercent,
    int SampleTypeCount,
    int ActiveUserCount,
    IReadOnlyList<FreezerDto> Freezers,
    IReadOnlyList<TypeCountDto> SamplesByType,
    IReadOnlyList<ActivityDto> RecentActivity,
    IReadOnlyList<AlertDto> Alerts);
