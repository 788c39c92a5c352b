using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ObvaTix.Tests.Api;

/// <summary>
/// The real server over a temporary data directory, with sign-in helpers for the API tests.
/// </summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>The built-in administrator's password once the first-run one has been changed.</summary>
    public const string AdminPassword = "Lab-Chang3d!";

    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "obvatix-api-" + Guid.NewGuid().ToString("N"));

    public string PasswordFile => Path.Combine(DataDirectory, "initial-admin-password.txt");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseSetting("ObvaTix:DataDirectory", DataDirectory);

    /// <summary>A client with its own cookie, signed in (the response is not checked).</summary>
    public async Task<(HttpClient Client, HttpResponseMessage Response)> SignInAsync(string userName, string password)
    {
        var client = CreateClient();
        return (client, await client.PostAsJsonAsync("/api/auth/login", new { userName, password }));
    }

    /// <summary>
    /// The built-in administrator, signed in once with the password from the file, which is then
    /// changed to <see cref="AdminPassword"/>; later calls return the same client.
    /// </summary>
    public async Task<HttpClient> AdminAsync()
    {
        if (_admin is not null)
        {
            return _admin;
        }
        _ = Server; // starts the server, which writes the password file
        var initial = await File.ReadAllTextAsync(PasswordFile);
        var (admin, login) = await SignInAsync("admin", initial);
        login.EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("/api/auth/change-password",
            new { currentPassword = initial, newPassword = AdminPassword })).EnsureSuccessStatusCode();
        return _admin = admin;
    }

    private HttpClient? _admin;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(DataDirectory))
        {
            Directory.Delete(DataDirectory, recursive: true);
        }
    }
}
