/*
 * Exercises the sample endpoints end to end through clients from the shared ApiFactory fixture,
 * with LabSetup helpers building freezers, boxes and sample types first. The long scenario
 * creates, moves, duplicates, searches and reads the history of samples. The other tests check the
 * statuses and error codes returned for a bad field value, a taken or refused position, a repeated
 * barcode, a non-owner and a guest. The last test checks that studies named on a ticket join the
 * catalogue. Each test gives its freezers and types its own names, and the theory appends the
 * position, so separate data is built per case.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ObvaTix.Application.Common;
using ObvaTix.Application.Samples;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Users;

namespace ObvaTix.Tests.Api;

public class SampleApiTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task Samples_with_field_values_are_placed_moved_duplicated_found_and_traced()
    {
        var admin = await factory.AdminAsync();
        // Creates a box at path 1.1, slot 1, in a new freezer. Positions in it are zero-based
        // indexes, as the later requests for 0, 1, 10 and 11 show.
        var box = await LabSetup.BoxAsync(admin, (await LabSetup.FreezerAsync(admin, "Jobs")).Id, "1.1", 1);
        // Takes the first template the server lists and relies only on one existing. The test then
        // adds its own Date field called Drawn.
        var template = (await (await admin.GetAsync("/api/sample-types/templates")).As<List<SampleTypeTemplateDto>>())[0];
        var type = await (await admin.PostAsJsonAsync("/api/sample-types/from-template", new CreateFromTemplateRequest(template.Key, "Serum"))).As<SampleTypeDto>();
        type = await (await admin.PostAsJsonAsync($"/api/sample-types/{type.Id}/fields", new FieldRequest("Drawn", FieldType.Date))).As<SampleTypeDto>();
        // Field values are keyed by field Id, not by name, so the Id of the new Drawn field is
        // looked up in the returned type.
        var drawn = type.Fields.Single(f => f.Name == "Drawn").Id;

        // Places the first sample at position 0 with a barcode and a Drawn value. A second,
        // fieldless sample then goes to position 1, so the later name search matches more than one
        // sample.
        var one = await (await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Aliquot one", Barcode: "JOB-1",
            Fields: new Dictionary<Guid, string> { [drawn] = "2024-05-01" }, BoxId: box.Id, Positions: [0]))).As<SampleDetailDto>();
        await LabSetup.SampleAsync(admin, type.Id, "Aliquot two", box.Id, 1);
        // Moves the first sample's only placement within the same box from position 0 to 10, which
        // adds a Moved entry to its history.
        await (await admin.PostAsJsonAsync("/api/samples/placements/move", new MovePlacementsRequest([new MoveItem(one.Placements[0].Id, box.Id, 10)]))).As<BulkResultDto>();
        // The duplicate keeps the field values but is placed at the position given here, 11, not
        // at the source's position.
        var copy = await (await admin.PostAsJsonAsync($"/api/samples/{one.Id}/duplicate", new DuplicateSampleRequest(box.Id, [11]))).As<SampleDetailDto>();
        // The assertion below requires that only the original matches this barcode search, so the
        // duplicate must not share the barcode.
        var byBarcode = await (await admin.GetAsync("/api/samples/search?q=JOB-1")).As<QuickSearchResultDto>();
        // Searches by name within this type. The original, the second aliquot and the copy make
        // three matches.
        var byName = await (await admin.GetAsync($"/api/samples?q=Aliquot&sampleTypeId={type.Id}")).As<PagedResult<SampleSummaryDto>>();
        var history = await (await admin.GetAsync($"/api/samples/{one.Id}/history")).As<List<MovementDto>>();

        Assert.Equal("2024-05-01", copy.Fields.Single(f => f.FieldId == drawn).Value);
        Assert.Equal(11, copy.Placements.Single().Position);
        Assert.Equal(one.Id, Assert.Single(byBarcode.Items).Id);
        Assert.Equal(3, byName.TotalCount);
        // History is newest first: the move comes before the initial placement, and its ToPosition
        // is the new index 10.
        Assert.Equal([MovementKind.Moved, MovementKind.Placed], history.Select(m => m.Kind));
        Assert.Equal(10, history[0].ToPosition);
    }

    [Fact]
    public async Task A_bad_date_is_422_naming_the_field()
    {
        var admin = await factory.AdminAsync();
        // The test relies on the type from LabSetup having a date field named Drawn as its first
        // field.
        var type = await LabSetup.SampleTypeAsync(admin, "Dated");

        // The value is not a date in either day/month order, since 31 cannot be a month.
        var response = await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Bad",
            Fields: new Dictionary<Guid, string> { [type.Fields[0].Id] = "31/31/2024" }));

        Assert.Equal(422, (int)response.StatusCode);
        // The error body's details must name the field, not only refer to it by Id.
        Assert.Contains("Drawn", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("details").ToString());
    }

    /// <summary>
    /// Position 0 is already filled by First, giving 409 positions.occupied. Position 80 is refused
    /// with 422 positions.invalid.
    /// </summary>
    [Theory]
    [InlineData(0, 409, "positions.occupied")]
    [InlineData(80, 422, "positions.invalid")]
    public async Task An_occupied_or_disabled_position_is_refused(int position, int status, string code)
    {
        var admin = await factory.AdminAsync();
        var box = await LabSetup.BoxAsync(admin, (await LabSetup.FreezerAsync(admin, "Full" + position)).Id, "1.1", 1);
        var type = await LabSetup.SampleTypeAsync(admin, "Full" + position);
        await LabSetup.SampleAsync(admin, type.Id, "First", box.Id, 0);

        var response = await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Second", BoxId: box.Id, Positions: [position]));

        // Code is given the expected status and yields the error code compared here.
        Assert.Equal(code, await response.Code(status));
    }

    [Fact]
    public async Task A_barcode_already_in_use_is_409()
    {
        var admin = await factory.AdminAsync();
        var type = await LabSetup.SampleTypeAsync(admin, "Barcoded");
        await (await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "First", Barcode: "UNIQ-1"))).As<SampleDetailDto>();

        var response = await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Second", Barcode: "UNIQ-1"));

        Assert.Equal("barcode.duplicate", await response.Code(409));
    }

    [Fact]
    public async Task Only_the_owner_edits_a_sample_and_a_guest_only_reads()
    {
        var owner = await factory.UserAsync("owner", UserRole.User);
        var other = await factory.UserAsync("other", UserRole.User);
        var guest = await factory.UserAsync("reader", UserRole.Guest);
        var type = await LabSetup.SampleTypeAsync(owner, "Owned");
        var sample = await (await owner.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Mine"))).As<SampleDetailDto>();
        // The same edit is sent by both users, and only the owner's attempt may succeed.
        var edit = new UpdateSampleRequest("Changed", "", "", false);

        // A second ordinary user has a writing role but is still refused, because editing depends
        // on owning the sample.
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PutAsJsonAsync($"/api/samples/{sample.Id}", edit)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.PutAsJsonAsync($"/api/samples/{sample.Id}", edit)).StatusCode);
        // A guest may read the sample, but its attempt to create one is forbidden.
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync($"/api/samples/{sample.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Guest's"))).StatusCode);
    }

    [Fact]
    public async Task A_ticket_adds_its_studies_to_the_catalogue_and_a_study_in_use_is_kept()
    {
        var admin = await factory.AdminAsync();
        var type = await LabSetup.SampleTypeAsync(admin, "Studied");
        var used = await (await admin.PostAsJsonAsync("/api/studies", new StudyRequest("cat-a", "Catalogue A"))).As<StudyDto>();
        var spare = await (await admin.PostAsJsonAsync("/api/studies", new StudyRequest("cat-b", "Catalogue B"))).As<StudyDto>();
        // The ticket lists one existing study code and one unknown code, and the unknown code is
        // added to the catalogue.
        await (await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Ticketed",
            Ticket: new TicketDataDto("P-1", "", null, "", null, Studies: ["cat-a", "cat-new"])))).As<SampleDetailDto>();

        var catalogue = await (await admin.GetAsync("/api/studies")).As<List<StudyDto>>();

        // Codes come back in upper case although they were sent in lower case. The counts show
        // cat-a and the new code each used once, by the ticketed sample, while cat-b is unused.
        Assert.Equal([("CAT-A", 1), ("CAT-B", 0), ("CAT-NEW", 1)], catalogue.Where(s => s.Code.StartsWith("CAT-")).Select(s => (s.Code, s.SampleCount)));
        // A study that samples use cannot be deleted; the unused study can be deleted.
        Assert.Equal("study.in_use", await (await admin.DeleteAsync($"/api/studies/{used.Id}")).Code(409));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/studies/{spare.Id}")).StatusCode);
    }
}
