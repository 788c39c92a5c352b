/*
 * Maps the sample routes under /api/samples. Readers can page through samples filtered by
 * SampleQuery, quick-search by text, and read a sample or its history. A nested group adds the
 * Writer requirement for creating, updating, deleting, duplicating and transferring samples, and
 * for adding, moving and removing placements.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Common;
using ObvaTix.Application.Samples;

namespace ObvaTix.Api.Endpoints;

/// <summary>Finding and editing samples, and their placements in boxes.</summary>
public static class SampleEndpoints
{
    public static void MapSampleEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/samples").RequireAuthorization(Policies.Reader);
        // page and pageSize default to 1 and 50 and are wrapped in a PageRequest; the list always
        // answers 200.
        g.MapGet("", async ([AsParameters] SampleQuery query, SampleService s, CancellationToken ct, int page = 1, int pageSize = 50) =>
            Results.Ok(await s.ListAsync(query, new PageRequest(page, pageSize), ct)));
        // The search text may be absent, and limit defaults to 20; both go to the service
        // unchanged.
        g.MapGet("/search", async (string? q, SampleService s, CancellationToken ct, int limit = 20) =>
            Results.Ok(await s.QuickSearchAsync(q, limit, ct)));
        g.MapGet("/{id:guid}", async (Guid id, SampleService s, CancellationToken ct) => (await s.GetAsync(id, ct)).ToHttp());
        g.MapGet("/{id:guid}/history", async (Guid id, SampleService s, CancellationToken ct) => (await s.GetHistoryAsync(id, ct)).ToHttp());

        // The empty prefix keeps the /api/samples paths, and the Writer policy here adds to the
        // group's Reader policy.
        var w = g.MapGroup("").RequireAuthorization(Policies.Writer);
        w.MapPost("", async (CreateSampleRequest request, SampleService s, CancellationToken ct) => (await s.CreateAsync(request, ct)).ToHttp());
        w.MapPut("/{id:guid}", async (Guid id, UpdateSampleRequest request, SampleService s, CancellationToken ct) =>
            (await s.UpdateAsync(id, request, ct)).ToHttp());
        w.MapDelete("/{id:guid}", async (Guid id, SampleService s, CancellationToken ct) => (await s.DeleteAsync(id, ct)).ToHttp());
        w.MapPost("/{id:guid}/duplicate", async (Guid id, DuplicateSampleRequest request, SampleService s, CancellationToken ct) =>
            (await s.DuplicateAsync(id, request, ct)).ToHttp());
        w.MapPost("/transfer", async (TransferSamplesRequest request, SampleService s, CancellationToken ct) =>
            (await s.TransferAsync(request, ct)).ToHttp());
        w.MapPost("/{id:guid}/placements", async (Guid id, AddPlacementsRequest request, SampleService s, CancellationToken ct) =>
            (await s.AddPlacementsAsync(id, request, ct)).ToHttp());
        // Move and remove carry no sample id in the path; the body alone says which placements are
        // affected.
        w.MapPost("/placements/move", async (MovePlacementsRequest request, SampleService s, CancellationToken ct) =>
            (await s.MoveAsync(request, ct)).ToHttp());
        w.MapPost("/placements/remove", async (RemovePlacementsRequest request, SampleService s, CancellationToken ct) =>
            (await s.RemovePlacementsAsync(request, ct)).ToHttp());
    }
}
