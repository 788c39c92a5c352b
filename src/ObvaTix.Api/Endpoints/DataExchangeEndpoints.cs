/*
 * Maps the CSV import workflow under /api/imports for admins, plus a sample export for readers. An
 * upload goes to ValidateAsync, and commit and cancel then act on an import by its id. The import
 * list is paged, with page and pageSize defaulting to 1 and 50.
 */
using Microsoft.AspNetCore.Mvc;
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Common;
using ObvaTix.Application.DataExchange;
using ObvaTix.Domain.Users;

namespace ObvaTix.Api.Endpoints;

/// <summary>CSV import jobs (validate, then commit) and sample export.</summary>
public static class DataExchangeEndpoints
{
    public static void MapDataExchangeEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/imports").RequireAuthorization(Policies.Admin);
        g.MapGet("", async (ImportService s, CancellationToken ct, int page = 1, int pageSize = 50) =>
            Results.Ok(await s.ListAsync(new PageRequest(page, pageSize), ct)));
        g.MapGet("/{id:guid}", async (Guid id, ImportService s, CancellationToken ct) => (await s.GetAsync(id, ct)).ToHttp());
        // This is a multipart form upload. sampleTypeId is required, while owner, delimiter and
        // date format may be left out and then reach the service as null. Antiforgery is disabled
        // for this form post, and the Heavy limiter applies.
        g.MapPost("", async (IFormFile file, [FromForm] Guid sampleTypeId, [FromForm] Guid? ownerId, [FromForm] string? delimiter,
            [FromForm] DateFormatStyle? dateFormat, ImportService s, CancellationToken ct) =>
        {
            // The stream is disposed when the handler returns, so ValidateAsync must finish
            // reading it before then.
            await using var content = file.OpenReadStream();
            return (await s.ValidateAsync(new ImportUpload(content, file.Length, file.FileName, sampleTypeId, ownerId, delimiter, dateFormat), ct)).ToHttp();
        }).DisableAntiforgery().RequireRateLimiting(RateLimits.Heavy);
        g.MapPost("/{id:guid}/commit", async (Guid id, ImportService s, CancellationToken ct) =>
            (await s.CommitAsync(id, ct)).ToHttp()).RequireRateLimiting(RateLimits.Heavy);
        g.MapPost("/{id:guid}/cancel", async (Guid id, ImportService s, CancellationToken ct) => (await s.CancelAsync(id, ct)).ToHttp());

        app.MapPost("/api/exports/samples", async (ExportRequest request, ExportService s, CancellationToken ct) =>
            (await s.ExportSamplesAsync(request, ct)).ToHttp())
            .RequireAuthorization(Policies.Reader).RequireRateLimiting(RateLimits.Heavy);
    }
}
