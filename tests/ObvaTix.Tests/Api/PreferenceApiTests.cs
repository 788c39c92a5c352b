/*
 * Checks optimistic concurrency on the preferences endpoint. Two updates carry the same version,
 * read once. The first update succeeds. The second is stale and is refused, and the stored page
 * size keeps the first update's value.
 */
using System.Net;
using System.Net.Http.Json;
using ObvaTix.Application.Users;

namespace ObvaTix.Tests.Api;

public class PreferenceApiTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Preferences_are_updated_once_per_version()
    {
        var admin = await factory.AdminAsync();
        var read = (await admin.GetFromJsonAsync<PreferenceDto>("/api/preferences"))!;
        var update = new UpdatePreferencesRequest(read.Language, read.DateFormat, read.LoginLanding, read.PageSize + 10, read.FreezerSort, read.Version);

        var first = await admin.PutAsJsonAsync("/api/preferences", update);
        // The with-copy keeps the old Version, and that is what makes this request stale once the
        // first PUT has been applied.
        var stale = await admin.PutAsJsonAsync("/api/preferences", update with { PageSize = read.PageSize + 20 });

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(read.PageSize + 10, (await admin.GetFromJsonAsync<PreferenceDto>("/api/preferences"))!.PageSize);
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }
}
