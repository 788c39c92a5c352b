using System.Net.Http.Json;
using ObvaTix.Application.Samples;
using ObvaTix.Application.Storage;
using ObvaTix.Application.Users;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;

namespace ObvaTix.Tests.Api;

/// <summary>What the storage, sample and data API tests set up through the API itself.</summary>
internal static class LabSetup
{
    public const string Password = "Lab-Pass-2024";

    /// <summary>The body of a successful response.</summary>
    public static async Task<T> As<T>(this HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>The error code of a failed response with the expected status.</summary>
    public static async Task<string> Code(this HttpResponseMessage response, int status)
    {
        Assert.Equal(status, (int)response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("code").GetString()!;
    }

    /// <summary>A signed-in client for a new user of the given role.</summary>
    public static async Task<HttpClient> UserAsync(this ApiFactory factory, string userName, UserRole role)
    {
        var admin = await factory.AdminAsync();
        (await admin.PostAsJsonAsync("/api/users", new CreateUserRequest(userName, Password, role, MustChangePassword: false))).EnsureSuccessStatusCode();
        var (client, login) = await factory.SignInAsync(userName, Password);
        login.EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>A 9x9 box type (last position disabled) and a freezer of 4 racks × 3 shelves × 5 boxes using it.</summary>
    public static async Task<FreezerDto> FreezerAsync(HttpClient admin, string name)
    {
        var type = await (await admin.PostAsJsonAsync("/api/box-types", new BoxTypeRequest(name + " 9x9", 9, 9, [80]))).As<BoxTypeDto>();
        var saved = await (await admin.PostAsJsonAsync("/api/freezers", new FreezerRequest(name, "", "Lab", -80m, "tube",
            [new LevelSpec("Rack", 4), new LevelSpec("Shelf", 3)], 5, type.Id))).As<FreezerSaveResultDto>();
        return saved.Freezer;
    }

    public static async Task<BoxDto> BoxAsync(HttpClient client, Guid freezerId, string path, int slot)
        => await (await client.PostAsJsonAsync("/api/boxes/ensure", new EnsureBoxRequest(freezerId, path, slot))).As<BoxDto>();

    /// <summary>A sample type with one date field named "Drawn".</summary>
    public static async Task<SampleTypeDto> SampleTypeAsync(HttpClient client, string name)
    {
        var type = await (await client.PostAsJsonAsync("/api/sample-types", new SampleTypeRequest(name, null, null))).As<SampleTypeDto>();
        return await (await client.PostAsJsonAsync($"/api/sample-types/{type.Id}/fields", new FieldRequest("Drawn", FieldType.Date))).As<SampleTypeDto>();
    }

    public static async Task<SampleDetailDto> SampleAsync(HttpClient client, Guid typeId, string name, Guid boxId, int position, string? barcode = null)
        => await (await client.PostAsJsonAsync("/api/samples", new CreateSampleRequest(typeId, name, Barcode: barcode, BoxId: boxId, Positions: [position]))).As<SampleDetailDto>();
}
