using System.Globalization;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Application.Storage;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.DataExchange;

/// <summary>Exports a sample type's samples to a CSV file.</summary>
public sealed class ExportService
{
    private readonly IObvaTixDbContext db;
    private readonly ICurrentUser currentUser;
    private readonly IAuditLog audit;
    private readonly IClock clock;
    private readonly LocationResolver locations;

    public ExportService(IObvaTixDbContext db, ICurrentUser currentUser, IAuditLog audit, IClock clock, LocationResolver locations)
    {
        this.db = db;
        this.currentUser = currentUser;
        this.audit = audit;
        this.clock = clock;
        this.locations = locations;
    }

    public async Task<Result<FileResultDto>> ExportSamplesAsync(ExportRequest request, CancellationToken ct)
    {
        var type = await db.SampleTypes.AsNoTracking().Include(t => t.Fields).SingleOrDefaultAsync(t => t.Id == request.SampleTypeId, ct);
        if (type is null)
            return Error.NotFound("sampleType", request.SampleTypeId);

        // Without a style in the request the user's own preference applies; with no preference
        // row either, the export falls back to the ISO date format.
        var style = request.DateFormat ?? await db.UserPreferences.AsNoTracking().Where(p => p.UserId == currentUser.UserId).Select(p => (DateFormatStyle?)p.DateFormat).SingleOrDefaultAsync(ct) ?? DateFormatStyle.Iso;
        // Custom field columns are ordered by display order, then name, so the header and every
        // row use the same column order.
        IReadOnlyList<SampleFieldDefinition> fields = request.IncludeFields
            ? type.Fields.OrderBy(f => f.DisplayOrder).ThenBy(f => f.Name).ToList()
            : [];

        var query = db.Samples.AsNoTracking().Include(s => s.FieldValues).Include(s => s.Placements)
            .Where(s => s.SampleTypeId == type.Id && s.DeletedUtc == null);
        if (request.OwnerId is { } owner)
            query = query.Where(s => s.OwnerId == owner);
        if (request.NotInFreezer)
            query = query.Where(s => !db.SamplePlacements.Any(p => p.SampleId == s.Id));
        // Storage columns cover every freezer, unless a single freezer is selected.
        if (request.FreezerId is { } freezerId)
            query = query.Where(s => db.SamplePlacements.Any(p => p.SampleId == s.Id && db.Boxes.Any(b => b.Id == p.BoxId && b.FreezerId == freezerId)));
        // Ordered by sample number, so the file row order is stable between runs.
        var samples = await query.OrderBy(s => s.SampleNumber).ToListAsync(ct);
        await locations.PrimeAsync(samples.SelectMany(s => s.Placements).Select(p => p.BoxId), ct);

        var csv = new CsvWriter(request.Format == ExportFormat.Tsv ? '\t' : ',', true);
        if (request.IncludeHeaders)
            csv.Row([
                "name", "description", "barcode",
                .. request.IncludeMetadata ? new[] { "sample number", "owner", "created (UTC)" } : [],
                .. request.IncludePositions ? ImportService.PositionColumns : [],
                .. fields.Select(f => f.Name)
            ]);

        var ownerIds = samples.Select(s => s.OwnerId).Distinct().ToList();
        var owners = request.IncludeMetadata
            ? await db.Users.AsNoTracking().Where(u => ownerIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.UserName, ct)
            : [];
        foreach (var s in samples)
        {
            // Placements are sorted by placement time, then box, then position, so the first is
            // the earliest placement of the sample (in the selected freezer, when there is one).
            var placement = s.Placements.Where(p => request.FreezerId is null || locations.GetBox(p.BoxId)?.FreezerId == request.FreezerId)
                .OrderBy(p => p.PlacedUtc).ThenBy(p => p.BoxId).ThenBy(p => p.Position).FirstOrDefault();
            // The custom fields of a private sample stay empty for those not allowed to see them.
            var seeFields = Access.CanSeeFields(currentUser, s.OwnerId, s.IsPrivate);
            csv.Row([
                s.Name, s.Description, s.Barcode,
                .. request.IncludeMetadata
                    ? new[] { s.SampleNumber.ToString(CultureInfo.InvariantCulture), owners.GetValueOrDefault(s.OwnerId), s.CreatedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) }
                    : [],
                .. request.IncludePositions ? PositionCells(placement, request.Scheme) : [],
                .. fields.Select(f => seeFields ? FieldText(f, s.GetFieldValue(f.Id), style) : null)
            ]);
        }

        await audit.RecordNowAsync("samples.exported", "SampleType", type.Id, $"{samples.Count} sample(s) of '{type.Name}' exported.", success: true, ct: ct);
        var stamp = clock.UtcNow.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        return new FileResultDto($"samples-{FileSafe(type.Name)}-{stamp}.{(request.Format == ExportFormat.Tsv ? "tsv" : "csv")}",
            request.Format == ExportFormat.Tsv ? "text/tab-separated-values; charset=utf-8" : "text/csv; charset=utf-8", csv.ToUtf8WithBom());
    }

    /// <summary>A stored value as written in the file: dates in the chosen style, anything else as stored.</summary>
    private static string? FieldText(SampleFieldDefinition field, string? value, DateFormatStyle style) =>
        field.FieldType == FieldType.Date && value is not null && SampleFieldDefinition.TryParseIsoDate(value, out var date)
            ? date.ToString(Csv.DatePattern(style), CultureInfo.InvariantCulture)
            : value;

    private IEnumerable<string?> PositionCells(SamplePlacement? placement, CoordinateScheme? scheme)
    {
        // An unplaced sample still gets one empty cell per position column, so later columns stay
        // aligned.
        if (placement is null)
            return [.. Enumerable.Repeat<string?>(null, ImportService.PositionColumns.Count)];
        var box = locations.GetBox(placement.BoxId);
        var freezer = box is null ? null : locations.GetFreezer(box.FreezerId);
        var boxType = box is null ? null : locations.GetBoxType(box.BoxTypeId);
        // A box, freezer or box type that cannot be resolved gives the same empty cells instead of
        // a partial position.
        if (box is null || freezer is null || boxType is null)
            return [.. Enumerable.Repeat<string?>(null, ImportService.PositionColumns.Count)];
        List<string?> cells = [freezer.Name];
        // Exactly five path levels are written; levels deeper than the box path are left empty.
        for (int level = 1; level <= Limits.MaxStorageLevels; level++)
            cells.Add(level <= box.Path.Depth ? box.Path[level].ToString(CultureInfo.InvariantCulture) : null);
        cells.Add(box.Slot.ToString(CultureInfo.InvariantCulture));
        // An explicit scheme wins; otherwise the box's own scheme formats the well.
        cells.Add(BoxPositionFormatter.Format(placement.Position, boxType.Columns, scheme ?? box.Scheme));
        return cells;
    }

    /// <summary>A name safe to use as (part of) a file name; falls back to "export"
    /// when the name is empty.</summary>
    internal static string FileSafe(string name)
    {
        // Each character that is not a letter, digit, '-' or '_' becomes '_', so "Blood / Serum"
        // turns into "Blood___Serum". The length is kept, so only an empty name falls back.
        string sanitized = new(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        return sanitized.Length == 0 ? "export" : sanitized;
    }
}
