/*
 * Maps the caller's preference routes for any Reader. A GET always answers 200 with the
 * preferences, a PUT replaces them, and POST /location records a remembered location; the last two
 * answer through ToHttp.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Users;

namespace ObvaTix.Api.Endpoints;

/// <summary>The caller's own preferences.</summary>
public static class PreferenceEndpoints
{
    public static void MapPreferenceEndpoints(this IEndpointRouteBuilder app)
    {
        var preferences = app.MapGroup("/api/preferences").RequireAuthorization(Policies.Reader);

        preferences.MapGet("/", async (PreferenceService service, CancellationToken ct) =>
            Results.Ok(await service.GetAsync(ct)));
        preferences.MapPut("/", async (UpdatePreferencesRequest request, PreferenceService service, CancellationToken ct) =>
            (await service.UpdateAsync(request, ct)).ToHttp());
        // No user id appears in these routes.
        preferences.MapPost("/location", async (RememberLocationRequest request, PreferenceService service, CancellationToken ct) =>
            (await service.RememberLocationAsync(request, ct)).ToHttp());
    }
}
