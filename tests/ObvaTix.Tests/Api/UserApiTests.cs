/*
 * Checks user administration and sign-in over HTTP. A created guest can sign in and use the lookup
 * route, but not the user list. An empty user name yields 422 with its code. Repeated wrong
 * passwords lock an account, so even the right password then fails. Deleting a user needs the
 * exact user name as confirmation and hands that user's samples to a named heir.
 * factory.SignInAsync returns both a client and the login response.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ObvaTix.Application.Common;
using ObvaTix.Application.Samples;
using ObvaTix.Application.Users;
using ObvaTix.Domain.Users;

namespace ObvaTix.Tests.Api;

public class UserApiTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Shared password for every user these tests create. User creation succeeds with it, so it
    /// satisfies the server's password policy.
    /// </summary>
    private const string Password = "Lab-Pass-2024";

    [Fact]
    public async Task A_created_guest_signs_in_but_is_kept_off_admin_routes()
    {
        var admin = await factory.AdminAsync();
        var created = await admin.PostAsJsonAsync("/api/users",
            new CreateUserRequest("guest1", Password, UserRole.Guest, MustChangePassword: false));
        var (guest, login) = await factory.SignInAsync("guest1", Password);

        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/api/users/lookup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task An_empty_user_name_is_422_with_its_code()
    {
        var admin = await factory.AdminAsync();

        var response = await admin.PostAsJsonAsync("/api/users", new CreateUserRequest("", Password, UserRole.Guest));

        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("userName.required", body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Wrong_passwords_are_401_and_enough_of_them_lock_the_account()
    {
        var admin = await factory.AdminAsync();
        (await admin.PostAsJsonAsync("/api/users",
            new CreateUserRequest("clumsy", Password, UserRole.User, MustChangePassword: false))).EnsureSuccessStatusCode();

        // The loop count comes from a new SecurityOptions. It matches the server only while the
        // host keeps the default MaxFailedLogins.
        for (var i = 0; i < new SecurityOptions().MaxFailedLogins; i++)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await factory.SignInAsync("clumsy", "Wrong-Pass-1")).Response.StatusCode);
        }

        // The correct password now also gets 401, which shows the account is locked rather than
        // the password being wrong.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.SignInAsync("clumsy", Password)).Response.StatusCode);
    }

    [Fact]
    public async Task Deleting_a_user_needs_the_exact_name_and_hands_the_samples_on()
    {
        var admin = await factory.AdminAsync();
        var leaver = await (await admin.PostAsJsonAsync("/api/users", new CreateUserRequest("leaver", Password, UserRole.User))).As<UserDto>();
        var heir = await (await admin.PostAsJsonAsync("/api/users", new CreateUserRequest("heir", Password, UserRole.User))).As<UserDto>();
        var type = await LabSetup.SampleTypeAsync(admin, "Inherited");
        var sample = await (await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Left", OwnerId: leaver.Id))).As<SampleDetailDto>();
        // The delete carries a JSON body naming the heir and the typed confirmation, so it is sent
        // with SendAsync.
        HttpRequestMessage Delete(string confirmation) => new(HttpMethod.Delete, $"/api/users/{leaver.Id}")
            { Content = JsonContent.Create(new DeleteUserRequest(heir.Id, confirmation)) };

        // This confirmation differs from the user name only in case and is refused, so the
        // comparison is case-sensitive.
        var mismatch = await admin.SendAsync(Delete("Leaver"));
        var deleted = await (await admin.SendAsync(Delete("leaver"))).As<TransferResultDto>();

        Assert.Equal("confirmation.mismatch", await mismatch.Code(422));
        // The one sample the leaver owned passes to the heir, as the owner read back below
        // confirms.
        Assert.Equal(1, deleted.SamplesTransferred);
        Assert.Equal(heir.Id, (await (await admin.GetAsync($"/api/samples/{sample.Id}")).As<SampleDetailDto>()).OwnerId);
    }
}
