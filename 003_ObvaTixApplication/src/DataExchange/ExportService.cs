using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Application.SampleTypes;
using ObvaTix.Application.Samples;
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
        var type = await db.SampleTypes.SingleOrDefaultAsync(t => t.Id == request.SampleTypeId, ct);
        if (type is null)
            return Result<FileResultDto>.Fail(SampleTypeErrors.NotFound, "The sample type does not exist locally.");

        // Owner-scoped types export only the current user's samples; any other scope reads the
        // shared inventory owned by the system owner.
        Guid ownerId = type.Scope == AccessScope.Owner ? currentUser.UserId : SharedInventory.SystemOwnerId;

        // If the user row is missing, the style is null and the export falls back to the
        // international date format.
        var style = await db.Set<User>().Where(u => u.Id == currentUser.UserId).Select(u => (DateFormatStyle?)u.DateFormat).SingleOrDefaultAsync(ct);
        var options = CsvExport.OptionsFor(style ?? DateFormatStyle.International);
        // Custom field columns are ordered by display order, then name, so the header and every
        // row use the same column order.
        IReadOnlyList<SampleFieldDefinition> fields = (await db.Set<SampleFieldDefinition>().Where(f => f.SampleTypeId == type.Id).ToListAsync(ct))
            .OrderBy(f => f.DisplayOrder).ThenBy(f => f.Name).ToList();
        bool byCode = SampleGridHelpers.ByCodeable(fields);
        // Field texts are loaded only when the fields can be exported by code; otherwise the
        // lookup stays empty.
        var textById = byCode ? await SampleGridHelpers.LoadFieldTextsAsync(db, fields, ct) : new Dictionary<Guid, string>();

        // Storage columns cover every freezer, unless a single freezer is selected.
        System.Nullable<Guid> onlyFreezer = null;
        // Narrowing applies only to a single freezer selection without sub-freezers on a page.
        if (request is { Page: { } page, StorageMode: StorageMode.FreezerSelection, SelectedFreezerId: { } selected, IncludeSubFreezers: false })
        {
            var leaves = await BoxGridSource.ResolvePageLeavesAsync(db, page, includeSubFreezers: false, ct);
            // The filter is used only when every leaf on the page belongs to one freezer;
            // otherwise placements from all freezers are kept.
            if (leaves.Select(l => l.FreezerId).Distinct().Count() == 1) onlyFreezer = selected;
        }

        var csv = new StringBuilder(options.HeaderPrefix(CsvExport.ExportLabel(fields, options)));
        csv.Append(options.ToLine([.. SampleColumns.Fixed(), .. fields.Select(f => f.Name)]));
        // Sample ids are read in SQL-sized batches, ordered by SampleUid, so the file row order is
        // stable between runs.
        foreach (var ids in BoxPaging.Chunk(
            db.Set<Sample>().Where(s => s.SampleTypeId == type.Id && s.OwnerUserId == ownerId).OrderBy(s => s.SampleUid)
                .Select(s => s.Id), BoxPaging.SqlBatchSize))
        {
            var samples = await db.Set<Sample>().Where(s => ids.Contains(s.Id)).ToListAsync(ct);
            var placements = await db.Set<SamplePlacement>().Where(p => ids.Contains(p.SampleId)).ToListAsync(ct);
            // Storage locations are read through the audit log, so each batch is recorded as a
            // bulk-export access to sample storage data.
            var storage = await StorageReadLog.ReadAsync(audit, currentUser.UserId, AccessedData.SampleStorageLocation, clock.UtcNow,
                ObvaTix.Domain.Audit.UnifiedAuditAccess.BulkExport,
                () => SensitiveReadReader.ReadSamplePlacementsAsync(
                    db, ids, p => onlyFreezer is not { } f || locations.GetBox(p.BoxId)?.FreezerId == f, ct));
            foreach (var sample in BoxPaging.Chunk(samples, 1000))
            {
                // Placements are sorted by placement time, then box, then position, so pls[0] is
                // the earliest placement of the sample.
                var placementsBySample = placements.GroupBy(p => p.SampleId)
                    .ToDictionary(g => g.Key, g => g.OrderBy(p => p.PlacedUtc).ThenBy(p => p.BoxId).ThenBy(p => p.Position).ToList());
                var placementsByBox = SampleGridHelpers.ChildrenByBox(storage);
                foreach (var s in sample)
                    csv.Append(options.ToLine([
                        .. SampleColumns.Fixed((SampleDto?)null, s.SampleUid, SampleGridHelpers.FreezeThawCount(s), s.SubstanceId, s.Note,
                            placementsBySample.TryGetValue(s.Id, out var pls) ? pls[0] : null, placementsBySample, placementsByBox,
                            PositionCells, currentUser.UserId),
                        .. SampleColumns.CustomFields(fields, s.FieldValues, s.OwnerUserId, byCode, textById)
                    ]));
                // The buffer is flushed once it grows large, which keeps memory bounded on big
                // exports.
                await csv.FlushWhenLargeAsync(options, ct);
            }
        }

        var content = new CsvFileContent(csv, options.CsvEncoding);
        var stamp = clock.UtcNow.ToString(options.FileTimestampPattern, options.Culture);
        var path = Path.Combine(request.Directory, $"samples-{FileSafe(type.Name)}-{stamp}.csv");
        return await content.WriteAsync(path, ct);
    }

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
        for (int level = 1; level <= 5; level++)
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
