using Microsoft.AspNetCore.Authorization;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;

namespace ObvaTix.Api.Security;

/// <summary>
/// Registers the <see cref="Policies"/>. Each needs a signed-in caller who no longer has to change
/// the password; the built-in administrator then passes every one.
/// </summary>
public static class AccessPolicies
{
    public static void Add(AuthorizationOptions options)
    {
        options.AddPolicy(Policies.Reader, Gate(_ => true));
        options.AddPolicy(Policies.Writer, Gate(Access.CanWrite));
        options.AddPolicy(Policies.Admin, Gate(Access.IsAdmin));
        options.AddPolicy(Policies.SuperAdmin, Gate(_ => false));
    }

    private static AuthorizationPolicy Gate(Func<ICurrentUser, bool> allows)
        => new AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser()
            .RequireAssertion(context => context.Resource is HttpContext http
                && http.RequestServices.GetRequiredService<ICurrentUser>() is { MustChangePassword: false } user
                && (user.IsSuperAdmin || allows(user)))
            .Build();
}
