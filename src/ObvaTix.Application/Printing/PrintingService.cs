/*
 * Manages printer profiles, the single "default" barcode sequence and the output of sample labels.
 * Profile writes pass the admin gate and CheckTarget, then ApplyAsync configures the entity and
 * keeps at most one default before SaveChangesAsync. PrintLabelsAsync resolves a profile, loads
 * the samples, turns SampleService summaries into LabelData, and then either renders a PDF through
 * ILabelRenderer or fills the raw template and hands it to IRawPrinterTransport. Each write
 * records its audit entry before calling SaveChangesAsync.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Application.DataExchange;
using ObvaTix.Application.Samples;
using ObvaTix.Domain.Printing;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Printing;

/// <summary>
/// Printer profiles, the barcode sequence and sample labels. At most one profile is the default;
/// labels requested without a profile use it.
/// </summary>
public sealed class PrintingService(IObvaTixDbContext db, ICurrentUser currentUser, IAuditLog audit, IClock clock,
    SampleService samples, ILabelRenderer renderer, IRawPrinterTransport transport)
{
    /// <summary>
    /// A Windows printer share (\\server\printer) or a local port (LPT1-9, COM1-9): what the raw
    /// transport can open as an existing device. Device namespaces (\\.\, \\?\) and deeper file
    /// paths do not match.
    /// </summary>
    private static readonly Regex RawTarget = new(
        @"^(\\\\[A-Za-z0-9][A-Za-z0-9._-]*\\[^\\/:*?""<>|.\x00-\x1F][^\\/:*?""<>|\x00-\x1F]*|(LPT|COM)[1-9])$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Blank or null input returns false before the regex runs. For example, "LPT1" and "\\srv\lbl"
    /// pass, while "LPT0" and "\\srv\lbl\x" fail.
    /// </summary>
    public static bool IsValidRawTarget(string target) => !string.IsNullOrWhiteSpace(target) && RawTarget.IsMatch(target);

    // --- Printer profiles ------------------------------------------------------------------------

    public async Task<IReadOnlyList<PrinterProfileDto>> ListProfilesAsync(CancellationToken ct)
    {
        // The sort runs in the database; the DTO mapping then runs in memory.
        var profiles = await db.PrinterProfiles.AsNoTracking().OrderBy(p => p.Name).ToListAsync(ct);
        return profiles.Select(ToDto).ToList();
    }

    public async Task<Result<PrinterProfileDto>> GetProfileAsync(Guid id, CancellationToken ct)
    {
        var profile = await db.PrinterProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
        // Result converts implicitly from either the error or the DTO.
        return profile is null ? Error.NotFound("printerProfile", id) : ToDto(profile);
    }

    public async Task<Result<PrinterProfileDto>> CreateProfileAsync(PrinterProfileRequest request, CancellationToken ct)
    {
        // The ?? means the target is checked only once the admin check passes, so a non-admin gets
        // the access error whatever the target is.
        var gate = Access.RequireAdmin(currentUser) ?? CheckTarget(request);
        if (gate is not null) return gate;

        // Only the name and driver go through the constructor; ApplyAsync sets everything else
        // before the profile is added.
        var profile = new PrinterProfile(request.Name, request.Driver);
        await ApplyAsync(profile, request, ct);
        db.PrinterProfiles.Add(profile);
        audit.Record("printerProfile.created", "PrinterProfile", profile.Id, $"Printer profile '{profile.Name}' created.");
        await db.SaveChangesAsync(ct);
        return ToDto(profile);
    }

    public async Task<Result<PrinterProfileDto>> UpdateProfileAsync(Guid id, PrinterProfileRequest request, CancellationToken ct)
    {
        var gate = Access.RequireAdmin(currentUser) ?? CheckTarget(request);
        if (gate is not null) return gate;

        // The query is tracked, so the changes below are picked up by SaveChangesAsync.
        var profile = await db.PrinterProfiles.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (profile is null) return Error.NotFound("printerProfile", id);
        // Optimistic concurrency is opt-in: without a Version in the request, ExpectVersion is
        // never called.
        if (request.Version is { } v) db.ExpectVersion(profile, v);

        profile.Rename(request.Name);
        await ApplyAsync(profile, request, ct);
        audit.Record("printerProfile.updated", "PrinterProfile", profile.Id, $"Printer profile '{profile.Name}' updated.");
        await db.SaveChangesAsync(ct);
        return ToDto(profile);
    }

    public async Task<Result> DeleteProfileAsync(Guid id, CancellationToken ct)
    {
        var gate = Access.RequireAdmin(currentUser);
        if (gate is not null) return gate;

        var profile = await db.PrinterProfiles.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (profile is null) return Error.NotFound("printerProfile", id);
        db.PrinterProfiles.Remove(profile);
        // The audit entry takes the id argument and the name read before removal.
        audit.Record("printerProfile.deleted", "PrinterProfile", id, $"Printer profile '{profile.Name}' deleted.");
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>A raw-commands profile must name a target the raw transport accepts.</summary>
    private static Error? CheckTarget(PrinterProfileRequest request) =>
        request.Driver == PrinterDriver.RawCommands && !IsValidRawTarget(request.Target)
            ? Error.Validation("target.invalid", @"A raw printer target must be a printer share (\\server\printer) or a port (LPT1, COM1).")
            : null;

    /// <summary>
    /// Configures the profile and, when it becomes the default, clears the flag on every other
    /// profile, since the entity clears only its own.
    /// </summary>
    private async Task ApplyAsync(PrinterProfile profile, PrinterProfileRequest request, CancellationToken ct)
    {
        profile.Configure(request.Driver, request.Target, request.AutoPrintOnCreate, request.LabelWidthMm, request.LabelHeightMm,
            request.IncludeName, request.IncludeDescription, request.IncludeBarcode, request.IncludeBarcodeText,
            request.IncludeSampleType, request.IncludeLocation, request.RawTemplate);
        if (request.IsDefault)
        {
            // The other defaults are loaded tracked, so clearing them is saved by the caller's
            // SaveChangesAsync. Example: if A is the default and B is saved with IsDefault, A
            // loses the flag and B gains it.
            foreach (var other in await db.PrinterProfiles.Where(p => p.IsDefault && p.Id != profile.Id).ToListAsync(ct))
                other.SetDefault(false);
        }
        // When IsDefault is false, only this profile is cleared, so no profile may end up as the
        // default; PrintLabelsAsync then answers printerProfile.required.
        profile.SetDefault(request.IsDefault);
    }

    /// <summary>
    /// A null Target is reported as an empty string.
    /// </summary>
    private static PrinterProfileDto ToDto(PrinterProfile p) => new(p.Id, p.Name, p.Driver, p.Target ?? string.Empty, p.IsDefault,
        p.AutoPrintOnCreate, p.LabelWidthMm, p.LabelHeightMm, p.IncludeName, p.IncludeDescription, p.IncludeBarcode,
        p.IncludeBarcodeText, p.IncludeSampleType, p.IncludeLocation, p.RawTemplate, p.Version);

    // --- Barcode sequence ------------------------------------------------------------------------

    /// <summary>The "default" sequence; until it is first saved, an unsaved one starting at 1.</summary>
    public async Task<BarcodeSequenceDto> GetBarcodeSequenceAsync(CancellationToken ct)
    {
        var sequence = await db.BarcodeSequences.AsNoTracking().FirstOrDefaultAsync(s => s.Name == BarcodeSequence.DefaultName, ct);
        // The fallback is never added to the context, so reading the sequence creates no row.
        return ToDto(sequence ?? new BarcodeSequence(BarcodeSequence.DefaultName, null, 1, 0, false));
    }

    /// <summary>Configures the "default" sequence, creating its row on the first save.</summary>
    public async Task<Result<BarcodeSequenceDto>> UpdateBarcodeSequenceAsync(BarcodeSequenceRequest request, CancellationToken ct)
    {
        var gate = Access.RequireAdmin(currentUser);
        if (gate is not null) return gate;

        var sequence = await db.BarcodeSequences.FirstOrDefaultAsync(s => s.Name == BarcodeSequence.DefaultName, ct);
        if (sequence is null)
        {
            // On the first save the request's Version is ignored, because there is no row to
            // compare it with.
            sequence = new BarcodeSequence(BarcodeSequence.DefaultName, request.Prefix, request.NextValue, request.Padding, request.AutoAssign);
            db.BarcodeSequences.Add(sequence);
        }
        else
        {
            if (request.Version is { } v) db.ExpectVersion(sequence, v);
            sequence.Configure(request.Prefix, request.NextValue, request.Padding, request.AutoAssign);
        }
        // Peek shows the next barcode as configured by this request.
        audit.Record("barcodeSequence.updated", "BarcodeSequence", sequence.Id, $"Barcode sequence updated; next barcode '{sequence.Peek()}'.");
        await db.SaveChangesAsync(ct);
        return ToDto(sequence);
    }

    private static BarcodeSequenceDto ToDto(BarcodeSequence s) => new(s.Prefix, s.NextValue, s.Padding, s.AutoAssign, s.Peek(), s.Version);

    // --- Labels ----------------------------------------------------------------------------------

    /// <summary>
    /// Labels for the requested samples, in request order, with the chosen profile or else the
    /// default one. With <see cref="LabelRequest.Send"/> on a raw-commands profile, the profile's
    /// template is filled once per sample ({number}, {name}, {type}, {description}, {location},
    /// {barcode}) and sent to its target, and the value is null; otherwise it is a PDF.
    /// </summary>
    public async Task<Result<FileResultDto?>> PrintLabelsAsync(LabelRequest request, CancellationToken ct)
    {
        // Printing needs only write access, not admin.
        var gate = Access.RequireWrite(currentUser);
        if (gate is not null) return gate;

        // An explicit ProfileId wins, and it is used even if that profile is not the default.
        var profile = request.ProfileId is { } profileId
            ? await db.PrinterProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == profileId, ct)
            : await db.PrinterProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.IsDefault, ct);
        if (profile is null)
            return request.ProfileId is { } missing
                ? Error.NotFound("printerProfile", missing)
                : Error.Validation("printerProfile.required", "No default printer profile is set; choose a profile.");

        // Duplicates are removed so each sample prints once and the missing-id check compares
        // sets. For example, [a, b, a] becomes [a, b].
        var ids = request.SampleIds.Distinct().ToList();
        // Soft-deleted samples are filtered out, so they are reported as not found.
        var found = await db.Samples.AsNoTracking().Where(s => ids.Contains(s.Id) && s.DeletedUtc == null).ToListAsync(ct);
        var absent = ids.Except(found.Select(s => s.Id)).ToList();
        // Only the first missing id is reported.
        if (absent.Count > 0) return Error.NotFound("sample", absent[0]);

        // The database returns rows in no set order, so they are put back into request order by
        // index in ids before the summaries are built.
        var summaries = await samples.ToSummariesAsync(found.OrderBy(s => ids.IndexOf(s.Id)).ToList(), ct);
        // Only the sample's first location goes on the label.
        var labels = summaries.Select(s => new LabelData(s.SampleNumber, s.Name, s.SampleTypeName, s.Description,
            s.FirstLocation?.Text, s.Barcode)).ToList();

        // Send on a profile that is not raw-commands still returns a PDF. The file name carries
        // the clock's UTC time as year, month and day, then hour, minute and second.
        if (!request.Send || profile.Driver != PrinterDriver.RawCommands)
            return new FileResultDto($"labels-{clock.UtcNow:yyyyMMdd-HHmmss}.pdf", "application/pdf", renderer.RenderPdf(profile, labels));

        // The transport switch is checked before any template is filled.
        if (!transport.IsEnabled)
            return Error.Unavailable("printing.raw_disabled", "Raw printing is not enabled on this server.");
        // Each label fills the template once, and the results are joined by a single "\n". Three
        // samples give three blocks with two separators between them.
        var commands = string.Join("\n", labels.Select(l => Fill(profile.RawTemplate!, l)));
        try
        {
            // All labels go out in one send to the profile's target.
            await transport.SendAsync(profile.Target!, commands, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures become printer.unreachable; any other exception
            // propagates, and in both cases no labels.sent entry is recorded.
            return Error.Unavailable("printer.unreachable", $"Printer '{profile.Name}' could not be reached: {ex.Message}");
        }
        // The audit entry lists the distinct sample ids.
        audit.Record("labels.sent", "PrinterProfile", profile.Id, $"{labels.Count} label(s) sent to printer '{profile.Name}'.", ids);
        await db.SaveChangesAsync(ct);
        // A null value tells the caller that the labels were sent and no file comes back.
        return Result<FileResultDto?>.Success(null);
    }

    /// <summary>
    /// Placeholders are replaced in turn with ordinal matching, and a null value removes its
    /// placeholder. Example: "N{number} {type}" with number 42 and no type gives "N42 ". The number
    /// uses invariant culture.
    /// </summary>
    private static string Fill(string template, LabelData label) => template
        .Replace("{number}", label.Number.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
        .Replace("{name}", label.Name, StringComparison.Ordinal)
        .Replace("{type}", label.SampleType, StringComparison.Ordinal)
        .Replace("{description}", label.Description, StringComparison.Ordinal)
        .Replace("{location}", label.Location, StringComparison.Ordinal)
        .Replace("{barcode}", label.Barcode, StringComparison.Ordinal);
}
