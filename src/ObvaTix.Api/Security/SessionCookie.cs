using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Users;
using ObvaTix.Domain.Users;

namespace ObvaTix.Api.Security;

/// <summary>
/// The sign-in cookie: issued from an <see cref="AuthenticatedUser"/>, and checked on every request
/// against the user's row, whose copy is kept for <see cref="HttpCurrentUser"/>.
/// </summary>
public static class SessionCookie
{
    public const string SecurityStampClaim = "obvatix:security_stamp";

    public static Task SignInAsync(HttpContext http, AuthenticatedUser user)
    {
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.UserName),
            new Claim(SecurityStampClaim, user.SecurityStamp),
        ], CookieAuthenticationDefaults.AuthenticationScheme);
        return http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
    }

    /// <summary>
    /// An API call gets 401 or 403, never a redirect; a deleted or inactive user or a changed
    /// SecurityStamp rejects the cookie.
    /// </summary>
    public static void Configure(CookieAuthenticationOptions options)
    {
        options.Cookie.Name = "ObvaTix";
        options.Events.OnRedirectToLogin = context =>
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        };
        options.Events.OnRedirectToAccessDenied = context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        };
        options.Events.OnValidatePrincipal = async context =>
        {
            var principal = context.Principal!;
            var db = context.HttpContext.RequestServices.GetRequiredService<IObvaTixDbContext>();
            var user = Guid.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
                ? await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, context.HttpContext.RequestAborted)
                : null;
            if (user is null || !user.IsActive || user.SecurityStamp != principal.FindFirstValue(SecurityStampClaim))
            {
                context.RejectPrincipal();
                await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                return;
            }
            context.HttpContext.Items[typeof(User)] = user;
        };
    }
}
