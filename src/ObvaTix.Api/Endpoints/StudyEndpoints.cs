/*
 * Maps the study routes under /api/studies. Readers list studies, writers create and update them,
 * and deleting needs Admin; each policy is checked on top of the group's Reader policy.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Samples;

namespace ObvaTix.Api.Endpoints;

/// <summary>The study catalogue.</summary>
public static class StudyEndpoints
{
    public static void MapStudyEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/studies").RequireAuthorization(Policies.Reader);
        // The list always answers 200. The other routes go through ToHttp, so the service's error
        // decides their status.
        g.MapGet("", async (StudyService s, CancellationToken ct) => Results.Ok(await s.ListAsync(ct)));
        g.MapPost("", async (StudyRequest request, StudyService s, CancellationToken ct) =>
            (await s.CreateAsync(request, ct)).ToHttp()).RequireAuthorization(Policies.Writer);
        g.MapPut("/{id:guid}", async (Guid id, StudyRequest request, StudyService s, CancellationToken ct) =>
            (await s.UpdateAsync(id, request, ct)).ToHttp()).RequireAuthorization(Policies.Writer);
        g.MapDelete("/{id:guid}", async (Guid id, StudyService s, CancellationToken ct) =>
            (await s.DeleteAsync(id, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
    }
}
