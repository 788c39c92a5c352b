namespace ObvaTix.Application.Reports;

/// <summary>
/// A counted operational warning surfaced on the dashboard.
/// </summary>
public sealed record AlertDto(
    string Severity,
    string Code,
    string Message,
    Guid? FreezerId = null,
    Guid? BoxId = null,
    int Count = 0);
