/*
 * Maps the freezer routes under /api/freezers: Reader for reads and Admin for every change.
 * Besides the freezers themselves, a freezer has overrides addressed by their own id, nodes looked
 * up by a path from the query string, and node labels set through a request body. Relocation is
 * mapped separately at /api/storage/relocate.
 */
using Microsoft.AspNetCore.Mvc;
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Storage;

namespace ObvaTix.Api.Endpoints;

/// <summary>Freezers, their layout (overrides, nodes, node labels) and relocation.</summary>
public static class FreezerEndpoints
{
    public static void MapFreezerEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/freezers").RequireAuthorization(Policies.Reader);
        g.MapGet("", async (FreezerService s, CancellationToken ct) => Results.Ok(await s.ListAsync(ct)));
        // Catalogs is read from a static member, so no FreezerService is resolved for this route.
        g.MapGet("/catalogs", () => Results.Ok(FreezerService.Catalogs));
        g.MapGet("/{id:guid}", async (Guid id, FreezerService s, CancellationToken ct) => (await s.GetAsync(id, ct)).ToHttp());
        g.MapPost("", async (FreezerRequest request, FreezerService s, CancellationToken ct) =>
            (await s.CreateAsync(request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        g.MapPut("/{id:guid}", async (Guid id, FreezerRequest request, FreezerService s, CancellationToken ct) =>
            (await s.UpdateAsync(id, request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        // Deleting needs a JSON body. releaseSamples comes from the query string and is false
        // unless given, and both are passed on to the service.
        g.MapDelete("/{id:guid}", async (Guid id, [FromBody] DeleteFreezerRequest request, FreezerService s, CancellationToken ct, bool releaseSamples = false) =>
            (await s.DeleteAsync(id, request, releaseSamples, ct)).ToHttp()).RequireAuthorization(Policies.Admin);

        g.MapGet("/{id:guid}/overrides", async (Guid id, FreezerService s, CancellationToken ct) => (await s.ListOverridesAsync(id, ct)).ToHttp());
        g.MapPost("/{id:guid}/overrides", async (Guid id, SetOverrideRequest request, FreezerService s, CancellationToken ct) =>
            (await s.SetOverrideAsync(id, request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        g.MapDelete("/{id:guid}/overrides/{overrideId:guid}", async (Guid id, Guid overrideId, FreezerService s, CancellationToken ct) =>
            (await s.RemoveOverrideAsync(id, overrideId, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        // path comes from the query string and may be absent.
        g.MapGet("/{id:guid}/nodes", async (Guid id, string? path, FreezerService s, CancellationToken ct) =>
            (await s.GetNodeAsync(id, path!, ct)).ToHttp());
        g.MapPut("/nodes/label", async (SetNodeLabelRequest request, FreezerService s, CancellationToken ct) =>
            (await s.SetNodeLabelAsync(request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);

        // Relocation is mapped on app rather than on the group, so it does not inherit the group's
        // Reader requirement. It needs Admin and runs under the Heavy limiter.
        app.MapPost("/api/storage/relocate", async (RelocateRequest request, FreezerService s, CancellationToken ct) =>
            (await s.RelocateAsync(request, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin).RequireRateLimiting(RateLimits.Heavy);
    }
}
