/*
 * Maps the admin-only audit routes: a paged list and an export. Both take the same AuditQuery,
 * bound from the query string, and ToHttp turns each service result into a response.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Audit;
using ObvaTix.Application.Common;

namespace ObvaTix.Api.Endpoints;

/// <summary>The audit trail: filtered pages and the CSV export.</summary>
public static class AuditEndpoints
{
    public static void MapAuditEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/audit").RequireAuthorization(Policies.Admin);
        g.MapGet("", async ([AsParameters] AuditQuery query, AuditQueryService s, CancellationToken ct, int page = 1, int pageSize = 50) =>
            (await s.ListAsync(query, new PageRequest(page, pageSize), ct)).ToHttp());
        // The export runs under the Heavy limiter, which allows two requests at a time and queues
        // up to ten more.
        g.MapGet("/export", async ([AsParameters] AuditQuery query, AuditQueryService s, CancellationToken ct) =>
            (await s.ExportAsync(query, ct)).ToHttp()).RequireRateLimiting(RateLimits.Heavy);
    }
}
