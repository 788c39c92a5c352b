/*
 * Runs the built-in administrator's first sign-in on a server of its own, so the first-run
 * password file is still there, and checks the forced password change.
 */
using System.Net;
using System.Net.Http.Json;

namespace ObvaTix.Tests.Api;

public class AuthApiTests
{
    [Fact]
    public async Task First_sign_in_is_held_to_a_password_change_that_ends_the_old_sessions()
    {
        using var factory = new ApiFactory();
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/auth/me")).StatusCode);
        var initial = await File.ReadAllTextAsync(factory.PasswordFile);
        var (admin, login) = await factory.SignInAsync("admin", initial);
        // A second session on the same password shows whether the change ends it.
        var (other, _) = await factory.SignInAsync("admin", initial);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // The account is signed in but held to the change, so other endpoints refuse it.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/auth/me")).StatusCode);

        var change = await admin.PostAsJsonAsync("/api/auth/change-password",
            new { currentPassword = initial, newPassword = ApiFactory.AdminPassword });

        Assert.Equal(HttpStatusCode.OK, change.StatusCode);
        // The change removes the first-run password file.
        Assert.False(File.Exists(factory.PasswordFile));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/api/auth/me")).StatusCode);
    }
}
