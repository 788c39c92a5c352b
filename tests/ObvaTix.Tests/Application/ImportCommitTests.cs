/*
 * Runs CSV import through the API. The first test exports a sample, deletes it, uploads the export
 * as an import job, commits it and exports again, expecting identical text. The second checks that
 * automatic barcodes skip values already in the file. Upload builds the multipart form the import
 * endpoint reads, holding the file, the sample type Id and an optional date format. Each commit
 * uses the Id of the job returned by the upload, so the upload must come first.
 */
using System.Net.Http.Json;
using System.Text;
using ObvaTix.Application.Common;
using ObvaTix.Application.DataExchange;
using ObvaTix.Application.Printing;
using ObvaTix.Application.Samples;
using ObvaTix.Domain.DataImport;
using ObvaTix.Domain.Users;
using ObvaTix.Tests.Api;

namespace ObvaTix.Tests.Application;

public class ImportCommitTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task An_exported_file_imports_back_to_the_same_samples()
    {
        var admin = await factory.AdminAsync();
        var type = await LabSetup.SampleTypeAsync(admin, "Round trip");
        // The description holds a comma, quotes and a line break, so the round trip exercises CSV
        // quoting. The name doubles as the barcode.
        var sample = await (await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "RT-1", "one, \"two\"\nthree", "RT-1",
            Fields: new Dictionary<Guid, string> { [type.Fields.Single().Id] = "2024-03-05" }))).As<SampleDetailDto>();
        // The Uk date style is used for both exports and is passed to Upload for the import, so
        // dates read back the same.
        var export = new ExportRequest(type.Id, DateFormat: DateFormatStyle.Uk);
        var before = await (await admin.PostAsJsonAsync("/api/exports/samples", export)).Content.ReadAsStringAsync();
        (await admin.DeleteAsync($"/api/samples/{sample.Id}")).EnsureSuccessStatusCode();

        var job = await (await admin.PostAsync("/api/imports", Upload(before, type.Id, "Uk"))).As<ImportJobDto>();
        await (await admin.PostAsync($"/api/imports/{job.Id}/commit", null)).As<ImportJobDto>();
        var after = await (await admin.PostAsJsonAsync("/api/exports/samples", export)).Content.ReadAsStringAsync();

        // The upload response already shows the job as Validated with no warnings, before the
        // commit.
        Assert.Equal((ImportJobStatus.Validated, 0), (job.Status, job.Warnings.Count));
        Assert.Contains("\"05-Mar-2024\"", before);
        Assert.Equal(before, after);
    }

    [Fact]
    public async Task Automatic_barcodes_skip_those_the_file_carries()
    {
        var admin = await factory.AdminAsync();
        var type = await LabSetup.SampleTypeAsync(admin, "Auto barcodes");
        // Sets up an automatic barcode sequence with the prefix AUTO-.
        await (await admin.PutAsJsonAsync("/api/printing/barcode-sequence", new BarcodeSequenceRequest("AUTO-", 1, 0, true))).As<BarcodeSequenceDto>();

        // Rows A and C have empty barcodes, while B already carries AUTO-2. The sequence must skip
        // that value, so A gets AUTO-1 and C gets AUTO-3.
        var job = await (await admin.PostAsync("/api/imports", Upload("name,barcode\nA,\nB,AUTO-2\nC,\n", type.Id))).As<ImportJobDto>();
        await (await admin.PostAsync($"/api/imports/{job.Id}/commit", null)).As<ImportJobDto>();
        var found = await (await admin.GetAsync($"/api/samples?sampleTypeId={type.Id}")).As<PagedResult<SampleSummaryDto>>();

        Assert.Equal(["AUTO-1", "AUTO-2", "AUTO-3"], found.Items.OrderBy(s => s.Name).Select(s => s.Barcode));
    }

    private static MultipartFormDataContent Upload(string csv, Guid typeId, string? dateFormat = null)
    {
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "file", "samples.csv" },
            { new StringContent(typeId.ToString()), "sampleTypeId" },
        };
        // The date format field is added only when a format is given.
        if (dateFormat is not null) form.Add(new StringContent(dateFormat), "dateFormat");
        return form;
    }
}
