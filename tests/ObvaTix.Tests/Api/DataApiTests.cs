/*
 * Drives import, export, reports, audit, backup and label printing through the HTTP API. The class
 * fixture gives every test the same ApiFactory, so all tests share one server, one database and
 * the administrator client that AdminAsync caches. Most tests call SetupAsync with their own name
 * to create a freezer, types and one placed sample. They then check the status, error code or
 * body, looking only at their own data or using lower bounds.
 */
using System.Net.Http.Json;
using System.Text;
using ObvaTix.Application.Audit;
using ObvaTix.Application.Common;
using ObvaTix.Application.DataExchange;
using ObvaTix.Application.Maintenance;
using ObvaTix.Application.Printing;
using ObvaTix.Application.Reports;
using ObvaTix.Application.Samples;
using ObvaTix.Application.Storage;
using ObvaTix.Domain.DataImport;
using ObvaTix.Domain.Printing;

namespace ObvaTix.Tests.Api;

public class DataApiTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task A_csv_of_three_placed_samples_is_validated_committed_and_found()
    {
        var (admin, type, _) = await SetupAsync("Import");
        // The rows name path 2.1, box 1, not the setup box at 1.1 slot 1, so positions A1, A2 and
        // B1 start empty.
        var csv = "name,barcode,freezer,level 1,level 2,box,pos\nI-1,IMP-1,Import,2,1,1,A1\nI-2,IMP-2,Import,2,1,1,A2\nI-3,IMP-3,Import,2,1,1,B1\n";

        // The upload returns a job that a second call must commit.
        var job = await (await admin.PostAsync("/api/imports", Upload(csv, "samples.csv", type.Id))).As<ImportJobDto>();
        var committed = await (await admin.PostAsync($"/api/imports/{job.Id}/commit", null)).As<ImportJobDto>();
        // q=IMP- matches the three imported barcodes, which no other test uses.
        var found = await (await admin.GetAsync("/api/samples?q=IMP-")).As<PagedResult<SampleSummaryDto>>();

        Assert.Equal((ImportJobStatus.Validated, 3, 0), (job.Status, job.TotalRows, job.ErrorCount));
        Assert.Equal(ImportJobStatus.Committed, committed.Status);
        // Ordered by name, I-1, I-2 and I-3 must sit at the positions their rows gave.
        Assert.Equal(["A1", "A2", "B1"], found.Items.OrderBy(s => s.Name).Select(s => s.FirstLocation!.PositionLabel));
    }

    [Theory]
    [InlineData("samples.png", 10, "file.type")]
    [InlineData("samples.csv", 20 * 1024 * 1024 + 1, "file.too_large")]
    public async Task A_file_of_the_wrong_type_or_too_large_is_refused(string fileName, int size, string code)
    {
        // The size in the name gives each case its own freezer and types.
        var (admin, type, _) = await SetupAsync("Refused" + size);

        var response = await admin.PostAsync("/api/imports", Upload("name\n" + new string('x', size), fileName, type.Id));

        Assert.Equal(code, await response.Code(422));
    }

    [Fact]
    public async Task A_job_with_errors_cannot_be_committed()
    {
        var (admin, type, _) = await SetupAsync("Broken");
        // No freezer named Nowhere exists, so the row has an error and the job stays Invalid.
        var job = await (await admin.PostAsync("/api/imports", Upload("name,freezer,level 1,level 2,box,pos\nX,Nowhere,1,1,1,A1\n", "bad.csv", type.Id))).As<ImportJobDto>();

        var response = await admin.PostAsync($"/api/imports/{job.Id}/commit", null);

        Assert.Equal(ImportJobStatus.Invalid, job.Status);
        Assert.Equal("import.not_committable", await response.Code(409));
    }

    [Fact]
    public async Task A_staged_file_that_no_longer_validates_makes_the_job_invalid()
    {
        var (admin, type, _) = await SetupAsync("Stale");
        var job = await (await admin.PostAsync("/api/imports", Upload("name,barcode\nS-1,STALE-1\n", "stale.csv", type.Id))).As<ImportJobDto>();
        // Taking the barcode after validation makes the staged row conflict at commit.
        await (await admin.PostAsJsonAsync("/api/samples", new CreateSampleRequest(type.Id, "Taken", Barcode: "STALE-1"))).As<SampleDetailDto>();

        var stale = await admin.PostAsync($"/api/imports/{job.Id}/commit", null);
        var after = await (await admin.GetAsync($"/api/imports/{job.Id}")).As<ImportJobDto>();

        Assert.Equal("import.stale", await stale.Code(409));
        // The refused commit leaves the job Invalid with one error.
        Assert.Equal((ImportJobStatus.Invalid, 1), (after.Status, after.ErrorCount));
    }

    [Fact]
    public async Task Samples_are_exported_as_csv()
    {
        var (admin, type, _) = await SetupAsync("Export");

        var response = await admin.PostAsJsonAsync("/api/exports/samples", new ExportRequest(type.Id));

        Assert.Equal("text/csv", response.Content.Headers.ContentType!.MediaType);
        // The body holds the sample that SetupAsync made for this sample type.
        Assert.Contains("Export sample", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_dashboard_and_the_reports_show_what_is_stored()
    {
        var (admin, _, box) = await SetupAsync("Report");

        var dashboard = await (await admin.GetAsync("/api/reports/dashboard")).As<DashboardDto>();
        var contents = await (await admin.GetAsync($"/api/reports/contents?boxId={box.Id}")).As<TabularReportDto>();
        var csv = await admin.GetAsync($"/api/reports/contents?boxId={box.Id}&format=csv");

        // The count is at least one because the shared database also holds other tests' samples.
        Assert.True(dashboard.SampleCount >= 1);
        // The setup box holds only the sample that SetupAsync placed in it.
        Assert.Equal("Report sample", Assert.Single(contents.Rows).SampleName);
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Report sample", await csv.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_audit_trail_is_listed_and_exported()
    {
        var (admin, _, _) = await SetupAsync("Audit");

        var page = await (await admin.GetAsync("/api/audit?action=sample.created")).As<PagedResult<AuditEventDto>>();
        var csv = await (await admin.GetAsync("/api/audit/export?action=sample.created")).Content.ReadAsStringAsync();

        // The audit entry for creating the setup sample carries its name in the summary.
        Assert.Contains(page.Items, e => e.Summary.Contains("Audit sample"));
        Assert.Contains("Audit sample", csv);
    }

    [Fact]
    public async Task A_backup_is_made_downloaded_and_restored_after_typed_confirmation()
    {
        var admin = await factory.AdminAsync();

        var backup = await (await admin.PostAsync("/api/maintenance/backups", null)).As<BackupInfo>();
        var file = await admin.GetByteArrayAsync($"/api/maintenance/backups/{backup.FileName}");
        // The typed confirmation must be RESTORE in capitals; lower case is refused with 422.
        var unconfirmed = await admin.PostAsJsonAsync("/api/maintenance/restore", new RestoreRequest(backup.FileName, "restore"));
        // A restore answers with the safety backup taken before it, of kind PreRestore.
        var safety = await (await admin.PostAsJsonAsync("/api/maintenance/restore", new RestoreRequest(backup.FileName, "RESTORE"))).As<BackupInfo>();

        // Every SQLite database file begins with this header text.
        Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString(file, 0, 15));
        Assert.Equal("confirmation.mismatch", await unconfirmed.Code(422));
        Assert.Equal(BackupKind.PreRestore, safety.Kind);
    }

    [Fact]
    public async Task A_damaged_backup_file_is_refused()
    {
        var admin = await factory.AdminAsync();
        // The content starts with the SQLite header but is cut short, so the header alone does not
        // pass.
        var damaged = new MultipartFormDataContent { { new ByteArrayContent(Encoding.ASCII.GetBytes("SQLite format 3\0 but cut short")), "file", "damaged.db" } };

        var response = await admin.PostAsync("/api/maintenance/backups/upload", damaged);

        Assert.Equal("backup.invalid", await response.Code(422));
    }

    [Fact]
    public async Task Labels_are_a_pdf_and_new_samples_take_the_next_barcode()
    {
        var (admin, type, box) = await SetupAsync("Labels");
        await (await admin.PostAsJsonAsync("/api/printing/profiles", new PrinterProfileRequest("Pdf", PrinterDriver.Pdf, "", false, 50, 25, IsDefault: true))).As<PrinterProfileDto>();
        // Prefix LAB-, next value 100 and a width of 5 give LAB-00100 to the next sample created
        // without a barcode.
        await (await admin.PutAsJsonAsync("/api/printing/barcode-sequence", new BarcodeSequenceRequest("LAB-", 100, 5, true))).As<BarcodeSequenceDto>();
        // This uses position 1, beside the setup sample at 0; no barcode is given, so the sequence
        // supplies one.
        var second = await LabSetup.SampleAsync(admin, type.Id, "Labels second", box.Id, 1);
        // The other sample in the box is the one SetupAsync made.
        var first = (await (await admin.GetAsync($"/api/samples?boxId={box.Id}")).As<PagedResult<SampleSummaryDto>>()).Items.Single(s => s.Id != second.Id);

        var labels = await admin.PostAsJsonAsync("/api/printing/labels", new LabelRequest([first.Id, second.Id]));
        var sequence = await (await admin.GetAsync("/api/printing/barcode-sequence")).As<BarcodeSequenceDto>();

        Assert.Equal("application/pdf", labels.Content.Headers.ContentType!.MediaType);
        Assert.Equal("LAB-00100", second.Barcode);
        // Issuing LAB-00100 moved the sequence on to 101.
        Assert.Equal(101, sequence.NextValue);
    }

    /// <summary>A freezer, a box at 1.1 slot 1 and a sample type named <paramref name="name"/>, with one sample in the box.</summary>
    private async Task<(HttpClient Admin, SampleTypeDto Type, BoxDto Box)> SetupAsync(string name)
    {
        var admin = await factory.AdminAsync();
        // The freezer name also prefixes its box type's name, keeping each test's data apart in
        // the shared database.
        var box = await LabSetup.BoxAsync(admin, (await LabSetup.FreezerAsync(admin, name)).Id, "1.1", 1);
        var type = await LabSetup.SampleTypeAsync(admin, name);
        await LabSetup.SampleAsync(admin, type.Id, name + " sample", box.Id, 0);
        return (admin, type, box);
    }

    /// <summary>
    /// This builds a multipart form with the file part named file and the sample type id as a text
    /// field.
    /// </summary>
    private static MultipartFormDataContent Upload(string csv, string fileName, Guid typeId) => new()
    {
        { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "file", fileName },
        { new StringContent(typeId.ToString()), "sampleTypeId" },
    };
}
