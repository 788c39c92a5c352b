/*
 * Reads the sample database to produce dashboard figures, per-type tallies, integrity alerts and
 * tabular reports, and turns a tabular report into a CSV file. DashboardAsync takes freezer
 * statistics from FreezerService, adds capacity alerts and the alerts from IntegrityAlertsAsync,
 * and includes ByTypeAsync and RecentActivityAsync. Each of the three tabular reports picks a
 * placement query and adjusts the filter, then passes them to BuildPlacementReportAsync. The
 * methods keep no state between calls. Every query goes through the injected context, and nearly
 * all of them read with AsNoTracking.
 */
#pragma warning disable CA1062 // Validate arguments of public methods
namespace ObvaTix.Application.Reports;

using System.Globalization;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Application.DataExchange;
using ObvaTix.Application.Storage;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.DataImport;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

/// <summary>Dashboard figures, per-sample-type tallies and tabular reports.</summary>
public sealed partial class ReportService
{
    private readonly IObvaTixDbContext _db;
    private readonly ICurrentUser _currentUser;
    private readonly IClock _clock;
    private readonly FreezerService _freezers;
    private readonly LocationResolver _locations;
    private readonly ReportOptions _options;

    public ReportService(IObvaTixDbContext db, ICurrentUser currentUser, IClock clock, FreezerService freezers, LocationResolver locations, IOptions<ReportOptions> reportOptions)
    {
        _db = db;
        _currentUser = currentUser;
        _clock = clock;
        _freezers = freezers;
        _locations = locations;
        // The options value is read once here, so every later threshold check uses this same
        // instance.
        _options = reportOptions.Value;
    }

    /// <summary>Dashboard: freezer fill (vs. what the configuration lets in), sample count, capacity, utilization, top types, latest movements and alerts. Alerts also flag sample-level anomalies the placement index did not prevent.</summary>
    public async Task<DashboardDto> DashboardAsync(CancellationToken ct)
    {
        var freezers = await _freezers.ListAsync(ct);
        var totalSamples = await _db.Samples.CountAsync(s => s.DeletedUtc == null, ct);
        // Each non-deleted sample with at least one placement counts once. The next line counts
        // placement rows, including rows of deleted samples. One sample held in three positions
        // gives placedSamples 1 and totalPlacements 3.
        var placedSamples = await _db.Samples.CountAsync(s => s.DeletedUtc == null && _db.SamplePlacements.Any(p => p.SampleId == s.Id), ct);
        var totalPlacements = await _db.SamplePlacements.CountAsync(ct);
        var capacity = freezers.Sum(f => f.Stats.PositionCapacity);
        var alerts = new List<AlertDto>();

        foreach (var freezer in freezers)
        {
            // Freezers with no positions are skipped, so they raise no alert. The full check comes
            // first, so a freezer gets either an error or a warning, never both. With a threshold
            // of 90, a freezer at 95% gets a warning and one at 100% gets an error.
            if (freezer.Stats.PositionCapacity > 0 && freezer.Stats.UtilizationPercent >= 100)
                alerts.Add(new AlertDto("error", "freezer.full", $"Freezer '{freezer.Name}' is full.", freezer.Id, null, 0));
            else if (freezer.Stats.PositionCapacity > 0 && freezer.Stats.UtilizationPercent >= _options.CapacityWarningPercent)
            {
                alerts.Add(new AlertDto("warning", "freezer.almost_full", $"Freezer '{freezer.Name}' is {freezer.Stats.UtilizationPercent:0.#}% full.", freezer.Id, null, 0));
            }
        }

        // Integrity alerts follow the per-freezer capacity alerts, so the capacity alerts always
        // appear first.
        alerts.AddRange(await IntegrityAlertsAsync(ct));

        // Utilization compares positions in use, not samples, with capacity. For example, 37
        // placements over a capacity of 120 gives 30.83, and a capacity of 0 gives 0. The unplaced
        // count is total minus placed.
        return new DashboardDto(
            freezers.Count,
            freezers.Sum(f => f.Stats.MaterializedBoxes),
            freezers.Sum(f => f.Stats.BoxSlots),
            totalSamples,
            placedSamples,
            totalSamples - placedSamples,
            totalPlacements,
            capacity,
            capacity == 0 ? 0 : Math.Round(totalPlacements * 100d / capacity, 2),
            await _db.SampleTypes.CountAsync(t => !t.IsArchived, ct),
            await _db.Users.CountAsync(u => u.IsActive, ct),
            freezers,
            await ByTypeAsync(null, ct),
            await RecentActivityAsync(15, ct),
            alerts);
    }

    /// <summary>Summary of one freezer: which types it receives, and the freezer itself.</summary>
    public async Task<Result<FreezerReportDto>> FreezerAsync(Guid freezerId, CancellationToken ct)
    {
        var freezer = await _freezers.GetAsync(freezerId, ct);

        if (!freezer.IsSuccess)
        {
            // The lookup error is returned unchanged, and no report is built.
            return freezer.Error!;
        }

        // This is only reached once the freezer exists. The node result is then used without
        // checking it.
        var node = await _freezers.GetNodeAsync(freezerId, null, ct);

        // Passing the freezer id limits the tally to placements in this freezer and drops types
        // that have no position there.
        return new FreezerReportDto(freezer.Value!, await ByTypeAsync(freezerId, ct), node.Value!);
    }

    public Task<IReadOnlyList<TypeCountDto>> SampleTypesAsync(CancellationToken ct)
        => ByTypeAsync(null, ct);

    /// <summary>Most recent movements, identical to the dashboard's activity card.</summary>
    public async Task<IReadOnlyList<ActivityDto>> RecentActivityAsync(int take, CancellationToken ct)
    {
        // The count is clamped to 1–200, so a take of 0 returns one movement and 500 returns 200.
        // The newest movements come first.
        var moves = await _db.SampleMovements.AsNoTracking()
            .OrderByDescending(m => m.OccurredUtc).Take(Math.Clamp(take, 1, 200))
            .ToListAsync(ct);

        var sampleIds = moves.Select(m => m.SampleId).Distinct().ToList();
        // All referenced samples are fetched in a single query rather than one per movement.
        // Deleted samples are not filtered out, so their movements still appear.
        var samples = await _db.Samples.AsNoTracking().Where(s => sampleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, ct);
        var userIds = moves.Where(m => m.UserId != null).Select(m => m.UserId!.Value).Distinct().ToList();
        // A movement with no user, or whose user is not found, gets a null user name in the
        // activity row.
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.UserName, ct);

        // Movements whose sample row cannot be found are dropped. The remaining rows keep the
        // newest-first order.
        return moves.Where(m => samples.ContainsKey(m.SampleId))
            .Select(m => new ActivityDto(
                m.OccurredUtc, m.Kind, m.SampleId, samples[m.SampleId].SampleNumber, samples[m.SampleId].Name,
                m.FromLocation, m.ToLocation, m.UserId is { } u ? users.GetValueOrDefault(u) : null))
            .ToList();
    }

    /// <summary>Placements made in a period and/or by a user.</summary>
    public Task<TabularReportDto> ActivityAsync(ReportFilter filter, CancellationToken ct)
    {
        var query = _db.SamplePlacements.AsNoTracking();

        // Each bound applies only when it is set, and both bounds are inclusive.
        if (filter.From is { } from) query = query.Where(p => p.PlacedUtc >= from);
        if (filter.To is { } to) query = query.Where(p => p.PlacedUtc <= to);
        if (filter.UserId is { } user) query = query.Where(p => p.PlacedById == user);

        // Unplaced samples are excluded because this query only covers placements.
        return BuildPlacementReportAsync("Activity", query, filter with { IncludeUnplaced = false }, ct);
    }

    /// <summary>
    /// With IncludeFields set, rows carry their field values, and ToCsv turns these into extra
    /// columns.
    /// </summary>
    public Task<TabularReportDto> CompleteSamplesAsync(ReportFilter filter, CancellationToken ct)
        => BuildPlacementReportAsync("Samples", _db.SamplePlacements.AsNoTracking(), filter with { IncludeFields = true }, ct);

    /// <summary>
    /// The title depends on whether the filter names a box.
    /// </summary>
    public Task<TabularReportDto> ContentsAsync(ReportFilter filter, CancellationToken ct)
        => BuildPlacementReportAsync(filter.BoxId is null ? "Freezer contents" : "Box contents", _db.SamplePlacements.AsNoTracking(), filter with { IncludeUnplaced = false }, ct);

    /// <summary>CSV form of a tabular report: the same rows and columns as the listing, one per line.</summary>
    public static FileResultDto ToCsv(TabularReportDto report)
    {
        // Extra column names are the union of field keys across all rows, in first-seen order. A
        // row that lacks a field gets an empty cell for it.
        var fieldNames = report.Rows.Where(r => r.Fields is not null).SelectMany(r => r.Fields!.Keys).Distinct().ToList();
        var csv = new CsvWriter(',', true);

        // The 18 fixed headers must stay in the same order as the values written for each row
        // below.
        csv.Row(new[] { "sample number", "name", "description", "barcode", "type", "owner", "placed by",
            "placed (UTC)", "created (UTC)", "freezer", "level 1", "level 2", "level 3", "level 4", "level 5", "box", "pos", "location" }
            .Concat(fieldNames));

        foreach (var r in report.Rows)
        {
            // Every row gets exactly five level columns. Shallower paths and rows without levels are
            // padded with nulls, and any levels beyond the fifth are not exported.
            var levels = Enumerable.Range(0, Limits.MaxStorageLevels).Select(i => r.Levels?.ElementAtOrDefault(i));

            // Dates use the invariant format yyyy-MM-dd HH:mm, and a missing placement time
            // becomes an empty cell.
            csv.Row([
                r.SampleNumber.ToString(CultureInfo.InvariantCulture), r.SampleName, r.Description, r.Barcode, r.SampleType, r.Owner, r.PlacedBy,
                r.PlacedUtc?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), r.CreatedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), r.Freezer,
                ..levels, r.Box, r.Position, r.Location,
                ..fieldNames.Select(n => r.Fields is not null && r.Fields.TryGetValue(n, out var v) ? v : null)
            ]);
        }

        // The file name is built from the report title through FileSafe. The content is UTF-8 with
        // a byte order mark.
        return new FileResultDto($"{ExportService.FileSafe(report.Title)}.csv", "text/csv; charset=utf-8", csv.ToUtf8WithBom());
    }

    /// <summary>Sample-level anomalies that the freezer/position uniqueness indexes cannot prevent: positions outside the box geometry or in a disabled position, duplicated barcodes, placements of a deleted sample.</summary>
    public async Task<IReadOnlyList<AlertDto>> IntegrityAlertsAsync(CancellationToken ct)
    {
        var alerts = new List<AlertDto>();
        // All box types, boxes, freezers with their levels, and overrides are loaded into memory,
        // so the geometry checks below run in memory.
        var types = await _db.BoxTypes.AsNoTracking().ToDictionaryAsync(t => t.Id, ct);
        var boxes = await _db.Boxes.AsNoTracking().ToListAsync(ct);
        var freezers = await _db.Freezers.AsNoTracking().Include(f => f.Levels).ToListAsync(ct);
        var overrides = await _db.StorageOverrides.AsNoTracking().ToListAsync(ct);
        // Each freezer's layout is built only from the overrides that carry its own id.
        var layouts = freezers.ToDictionary(f => f.Id, f => f.CreateLayout(overrides.Where(o => o.FreezerId == f.Id)));
        var occupied = await _freezers.OccupancyByBoxAsync(boxes.Select(b => b.Id).ToList(), ct);

        // A box holding samples that is no longer at a valid slot of its freezer's layout.
        var misplaced = boxes.Where(b => occupied.ContainsKey(b.Id)
            && (!layouts.TryGetValue(b.FreezerId, out var l) || !l.IsValidBoxSlot(b.Path, b.Slot))).ToList();

        if (misplaced.Count > 0)
            alerts.Add(new AlertDto("error", "integrity.box_outside_layout", $"{misplaced.Count} box(es) with samples are outside their freezer's configuration.", misplaced[0].FreezerId, misplaced[0].Id, misplaced.Count));

        // Only box id and position are loaded for every placement, which is all the position check
        // needs.
        var positions = await _db.SamplePlacements.AsNoTracking().Select(p => new { p.BoxId, p.Position }).ToListAsync(ct);
        var boxById = boxes.ToDictionary(b => b.Id);

        // A placement counts as bad when its box or box type cannot be found, or when the box type
        // rejects the position.
        var badPositions = positions.Where(p => !boxById.TryGetValue(p.BoxId, out var b) || !types.TryGetValue(b.BoxTypeId, out var t) || !t.IsUsable(p.Position)).ToList();

        if (badPositions.Count > 0)
            alerts.Add(new AlertDto("error", "integrity.invalid_position", $"{badPositions.Count} sample position(s) are disabled or outside their box geometry.", null, badPositions[0].BoxId, badPositions.Count));

        // This counts barcodes, not samples: three live samples sharing one barcode add 1. Null
        // barcodes and deleted samples are ignored.
        var duplicates = await _db.Samples.AsNoTracking().Where(s => s.DeletedUtc == null && s.Barcode != null)
            .GroupBy(s => s.Barcode!).Where(g => g.Count() > 1).CountAsync(ct);

        if (duplicates > 0)
            alerts.Add(new AlertDto("warning", "integrity.duplicate_barcodes", $"{duplicates} barcode(s) are shared by several samples.", null, null, duplicates));

        // This counts placement rows, so a deleted sample still held in two positions adds 2.
        var onDeleted = await (from p in _db.SamplePlacements.AsNoTracking()
                               join s in _db.Samples on p.SampleId equals s.Id
                               where s.DeletedUtc != null
                               select s.Id).CountAsync(ct);

        if (onDeleted > 0)
            alerts.Add(new AlertDto("error", "integrity.deleted_sample_placed", $"{onDeleted} position(s) belong to deleted samples.", null, null, onDeleted));

        // This looks for validated jobs created more than a day before now. The alert is shown
        // only to admins.
        var staleImports = await _db.ImportJobs.AsNoTracking()
            .Where(j => j.Status == ImportJobStatus.Validated && j.CreatedUtc < _clock.UtcNow.AddDays(-1))
            .CountAsync(ct);

        if (staleImports > 0 && Access.IsAdmin(_currentUser))
            alerts.Add(new AlertDto("info", "imports.pending", $"{staleImports} validated import(s) are waiting for confirmation.", null, null, staleImports));

        return alerts;
    }

    /// <summary>Tally per sample type (restricted to one freezer when one is given).</summary>
    private async Task<IReadOnlyList<TypeCountDto>> ByTypeAsync(Guid? freezerId, CancellationToken ct)
    {
        // Archived types are included, in name order.
        var types = await _db.SampleTypes.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct);
        // Totals per type cover all non-deleted samples, whether placed or not.
        var totals = await _db.Samples.AsNoTracking().Where(s => s.DeletedUtc == null).GroupBy(s => s.SampleTypeId).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);

        // Placements are joined to boxes to get the freezer, and to samples to get the type.
        // Deleted samples are not excluded here.
        var usedQuery = _db.SamplePlacements.AsNoTracking().Join(_db.Boxes, p => p.BoxId, b => b.Id, (p, b) => new { p.SampleId, b.FreezerId })
            .Join(_db.Samples, x => x.SampleId, s => s.Id, (x, s) => new { x.SampleId, x.FreezerId, s.SampleTypeId });

        if (freezerId is { } fid)
        {
            usedQuery = usedQuery.Where(x => x.FreezerId == fid);
        }

        // Positions counts placement rows, while Samples counts distinct samples. Two samples of
        // one type spread over five positions give Positions 5 and Samples 2.
        var used = await usedQuery.GroupBy(x => x.SampleTypeId).Select(g => new
        {
            g.Key,
            Positions = g.Count(),
            Samples = g.Select(x => x.SampleId).Distinct().Count()
        }).ToDictionaryAsync(x => x.Key, ct);

        // Without a freezer, the total is every live sample of the type and all types are kept,
        // even those at zero. With a freezer, the total equals the samples placed there, and types
        // with no positions in it are dropped.
        return types.Select(t => new TypeCountDto(
                t.Id, t.Name, t.Icon,
                freezerId is null ? totals.GetValueOrDefault(t.Id) : used.GetValueOrDefault(t.Id)?.Samples ?? 0,
                used.GetValueOrDefault(t.Id)?.Samples ?? 0,
                used.GetValueOrDefault(t.Id)?.Positions ?? 0))
            .Where(t => freezerId is null || t.Positions > 0)
            .ToList();
    }
}
