/*
 * Maps the report routes under /api/reports for any Reader. The dashboard, sample-type,
 * recent-activity and alert reports are plain JSON. The three tabular reports take a ReportFilter
 * from the query string, run under the Heavy limiter, and pass through Tabular to become JSON or
 * CSV.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Common;
using ObvaTix.Application.Reports;

namespace ObvaTix.Api.Endpoints;

/// <summary>Dashboard, overviews and tabular reports (JSON, or the CSV file with ?format=csv).</summary>
public static class ReportEndpoints
{
    public static void MapReportEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/reports").RequireAuthorization(Policies.Reader);
        g.MapGet("/dashboard", async (ReportService s, CancellationToken ct) => Results.Ok(await s.DashboardAsync(ct)));
        g.MapGet("/freezers/{id:guid}", async (Guid id, ReportService s, CancellationToken ct) => (await s.FreezerAsync(id, ct)).ToHttp());
        g.MapGet("/sample-types", async (ReportService s, CancellationToken ct) => Results.Ok(await s.SampleTypesAsync(ct)));
        // take defaults to 20 when the query string omits it.
        g.MapGet("/activity/recent", async (ReportService s, CancellationToken ct, int take = 20) =>
            Results.Ok(await s.RecentActivityAsync(take, ct)));
        g.MapGet("/alerts", async (ReportService s, CancellationToken ct) => Results.Ok(await s.IntegrityAlertsAsync(ct)));

        g.MapGet("/activity", async ([AsParameters] ReportFilter filter, ReportService s, CancellationToken ct, string? format = null) =>
            Tabular(await s.ActivityAsync(filter, ct), format)).RequireRateLimiting(RateLimits.Heavy);
        g.MapGet("/complete-samples", async ([AsParameters] ReportFilter filter, ReportService s, CancellationToken ct, string? format = null) =>
            Tabular(await s.CompleteSamplesAsync(filter, ct), format)).RequireRateLimiting(RateLimits.Heavy);
        g.MapGet("/contents", async ([AsParameters] ReportFilter filter, ReportService s, CancellationToken ct, string? format = null) =>
            Tabular(await s.ContentsAsync(filter, ct), format)).RequireRateLimiting(RateLimits.Heavy);
    }

    /// <summary>
    /// A format of csv in any letter case, such as ?format=CSV, converts the report with
    /// ReportService.ToCsv and sends it as a download through the file overload of ToHttp. Any
    /// other value, or no value, returns the report as JSON with 200.
    /// </summary>
    private static IResult Tabular(TabularReportDto report, string? format) =>
        string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase)
            ? Result<Application.DataExchange.FileResultDto>.Success(ReportService.ToCsv(report)).ToHttp()
            : Results.Ok(report);
}
