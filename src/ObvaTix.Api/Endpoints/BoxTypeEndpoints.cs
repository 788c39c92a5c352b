/*
 * Maps the box type routes. Any Reader may list and read types, while create, update and delete
 * also need Admin; deleting passes an empty request when no body is sent.
 */
using Microsoft.AspNetCore.Mvc;
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Storage;

namespace ObvaTix.Api.Endpoints;

/// <summary>Box types: geometry and disabled positions of boxes.</summary>
public static class BoxTypeEndpoints
{
    public static void MapBoxTypeEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/box-types").RequireAuthorization(Policies.Reader);
        // Archived types are left out unless the query string has includeArchived=true.
        g.MapGet("", async (BoxTypeService s, CancellationToken ct, bool includeArchived = false) =>
            Results.Ok(await s.ListAsync(includeArchived, ct)));
        g.MapGet("/{id:guid}", async (Guid id, BoxTypeService s, CancellationToken ct) => (await s.GetAsync(id, ct)).ToHttp());
        // Create and update share BoxTypeRequest, and ToHttp turns the result into 200 with the
        // value or into the error's status.
        g.MapPost("", async (BoxTypeRequest request, BoxTypeService s, CancellationToken ct) =>
            (await s.CreateAsync(request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        g.MapPut("/{id:guid}", async (Guid id, BoxTypeRequest request, BoxTypeService s, CancellationToken ct) =>
            (await s.UpdateAsync(id, request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        // The body (a replacement type for boxes in use) is optional.
        g.MapDelete("/{id:guid}", async (Guid id, [FromBody] DeleteBoxTypeRequest? request, BoxTypeService s, CancellationToken ct) =>
            (await s.DeleteAsync(id, request ?? new DeleteBoxTypeRequest(null), ct)).ToHttp()).RequireAuthorization(Policies.Admin);
    }
}
