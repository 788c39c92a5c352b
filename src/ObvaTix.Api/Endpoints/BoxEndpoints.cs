/*
 * Maps the box routes and the per-user favourite routes. Both groups need the Reader policy.
 * Ensuring, updating and deleting boxes also need Writer, while every favourite route needs only
 * Reader. List routes answer 200 with the service's list, and the other routes go through ToHttp,
 * so the service's error sets their status.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Storage;

namespace ObvaTix.Api.Endpoints;

/// <summary>Boxes and the user's favourite boxes.</summary>
public static class BoxEndpoints
{
    public static void MapBoxEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/boxes").RequireAuthorization(Policies.Reader);
        g.MapGet("", async (BoxService s, CancellationToken ct) => Results.Ok(await s.ListAsync(ct)));
        g.MapGet("/{id:guid}", async (Guid id, BoxService s, CancellationToken ct) => (await s.GetAsync(id, ct)).ToHttp());
        // Writer is checked in addition to the group's Reader policy, and both must succeed.
        g.MapPost("/ensure", async (EnsureBoxRequest request, BoxService s, CancellationToken ct) =>
            (await s.EnsureAsync(request, ct)).ToHttp()).RequireAuthorization(Policies.Writer);
        g.MapPut("/{id:guid}", async (Guid id, UpdateBoxRequest request, BoxService s, CancellationToken ct) =>
            (await s.UpdateAsync(id, request, ct)).ToHttp()).RequireAuthorization(Policies.Writer);
        g.MapDelete("/{id:guid}", async (Guid id, BoxService s, CancellationToken ct) =>
            (await s.DeleteAsync(id, ct)).ToHttp()).RequireAuthorization(Policies.Writer);

        // Favourites form a separate /api/favorites group served by the same BoxService. The
        // {id:guid} route constraint means a non-GUID id matches no route and gets 404 without
        // reaching the service.
        var f = app.MapGroup("/api/favorites").RequireAuthorization(Policies.Reader);
        f.MapGet("", async (BoxService s, CancellationToken ct) => Results.Ok(await s.ListFavoritesAsync(ct)));
        f.MapPost("", async (CreateFavoriteRequest request, BoxService s, CancellationToken ct) =>
            (await s.AddFavoriteAsync(request, ct)).ToHttp());
        f.MapPut("/{id:guid}", async (Guid id, RenameFavoriteRequest request, BoxService s, CancellationToken ct) =>
            (await s.RenameFavoriteAsync(id, request, ct)).ToHttp());
        f.MapDelete("/{id:guid}", async (Guid id, BoxService s, CancellationToken ct) => (await s.DeleteFavoriteAsync(id, ct)).ToHttp());
    }
}
