using ObvaTix.Application.Storage;

namespace ObvaTix.Application.Reports;

/// <summary>
/// An inventory report for a single freezer: its details, the distribution of samples
/// stored under it by sample type, and the top-level contents tree.
/// </summary>
public sealed record FreezerReportDto(
    FreezerDto Freezer,
    IReadOnlyList<TypeCountDto> ByType,
    NodeViewDto? TopLevel);
