/*
 * Maps the sign-in routes under /api/auth. Login and change-password both pass the service's
 * Result<AuthenticatedUser> to SignInAsync, which writes the session cookie only on success.
 * Logout removes the cookie, and me and recover return their service results directly. Login and
 * recover are anonymous but share the Login limiter, which allows ten calls a minute per remote
 * address.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Users;

namespace ObvaTix.Api.Endpoints;

/// <summary>Sign-in and the session: login, logout, me, change-password, recover.</summary>
public static class AuthEndpoints
{
    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var auth = app.MapGroup("/api/auth");

        auth.MapPost("/login", async (LoginRequest request, AuthService service, HttpContext http, CancellationToken ct) =>
            await SignInAsync(http, await service.LoginAsync(request, ct)))
            .AllowAnonymous().RequireRateLimiting(RateLimits.Login);

        auth.MapPost("/recover", async (RecoverAdminPasswordRequest request, AuthService service, CancellationToken ct) =>
            (await service.RecoverAdminPasswordAsync(request, ct)).ToHttp())
            .AllowAnonymous().RequireRateLimiting(RateLimits.Login);

        // Only signed in: these three stay open while the password has to be changed.
        auth.MapPost("/logout", async (HttpContext http) =>
        {
            // No service is called here; the handler answers 204 once the cookie scheme has signed
            // out.
            await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.NoContent();
        }).RequireAuthorization();

        auth.MapGet("/me", async (AuthService service, CancellationToken ct) =>
            (await service.GetMeAsync(ct)).ToHttp())
            .RequireAuthorization();

        // The new password changed the SecurityStamp, so the cookie is issued again.
        auth.MapPost("/change-password", async (ChangePasswordRequest request, AuthService service, HttpContext http, CancellationToken ct) =>
            await SignInAsync(http, await service.ChangePasswordAsync(request, ct)))
            .RequireAuthorization();
    }

    /// <summary>
    /// On failure it returns the error body and leaves the cookie alone. On success it signs in
    /// through SessionCookie and returns only the id, the user name and the MustChangePassword
    /// flag, so the client can tell whether the user must change the password first.
    /// </summary>
    private static async Task<IResult> SignInAsync(HttpContext http, Application.Common.Result<AuthenticatedUser> result)
    {
        if (!result.IsSuccess)
        {
            return result.Error!.ToHttp();
        }
        var user = result.Value!;
        await SessionCookie.SignInAsync(http, user);
        return Results.Ok(new { user.Id, user.UserName, user.MustChangePassword });
    }
}
