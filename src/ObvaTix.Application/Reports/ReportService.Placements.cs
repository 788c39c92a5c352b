namespace ObvaTix.Application.Reports;

using ObvaTix.Application.Common;
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;

public sealed partial class ReportService
{
    /// <summary>
    /// One row per placement of <paramref name="placements"/> whose sample passes the filter (owner,
    /// sample type, freezer, box; deleted samples never), then, when asked for, one row per sample of
    /// the same filter that has no placement. Custom fields are filled only when asked for and only
    /// for samples whose fields the caller may see.
    /// </summary>
    private async Task<TabularReportDto> BuildPlacementReportAsync(string title, IQueryable<SamplePlacement> placements, ReportFilter filter, CancellationToken ct)
    {
        var samples = _db.Samples.AsNoTracking().Where(s => s.DeletedUtc == null);
        if (filter.OwnerId is { } owner) samples = samples.Where(s => s.OwnerId == owner);
        if (filter.SampleTypeId is { } type) samples = samples.Where(s => s.SampleTypeId == type);
        if (filter.IncludeFields) samples = samples.Include(s => s.FieldValues);
        if (filter.BoxId is { } box) placements = placements.Where(p => p.BoxId == box);
        if (filter.FreezerId is { } freezer) placements = placements.Where(p => _db.Boxes.Any(b => b.Id == p.BoxId && b.FreezerId == freezer));

        var placed = await placements.Where(p => samples.Any(s => s.Id == p.SampleId)).ToListAsync(ct);
        var placedIds = placed.Select(p => p.SampleId).Distinct().ToList();
        // Unplaced samples lie in no freezer or box, so a freezer or box filter leaves them out.
        var withUnplaced = filter.IncludeUnplaced && filter.FreezerId is null && filter.BoxId is null;
        var byId = await samples.Where(s => placedIds.Contains(s.Id) || (withUnplaced && !_db.SamplePlacements.Any(p => p.SampleId == s.Id)))
            .ToDictionaryAsync(s => s.Id, ct);

        var typeIds = byId.Values.Select(s => s.SampleTypeId).Distinct().ToList();
        var types = await _db.SampleTypes.AsNoTracking().Where(t => typeIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var fieldNames = filter.IncludeFields
            ? await _db.SampleFields.AsNoTracking().Where(f => typeIds.Contains(f.SampleTypeId)).OrderBy(f => f.DisplayOrder).ToDictionaryAsync(f => f.Id, f => f.Name, ct)
            : [];
        var userIds = byId.Values.Select(s => s.OwnerId).Concat(placed.Select(p => p.PlacedById)).Distinct().ToList();
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.UserName, ct);
        await _locations.PrimeAsync(placed.Select(p => p.BoxId), ct);

        PlacementRowDto Row(Sample s, SamplePlacement? p)
        {
            var at = p is null ? null : _locations.Describe(p.BoxId, p.Position);
            var fields = filter.IncludeFields && Access.CanSeeFields(_currentUser, s.OwnerId, s.IsPrivate)
                ? fieldNames.Where(f => s.GetFieldValue(f.Key) is not null).ToDictionary(f => f.Value, f => s.GetFieldValue(f.Key)!)
                : null;
            return new PlacementRowDto(s.Id, s.SampleNumber, s.Name, s.Description, s.Barcode, types.GetValueOrDefault(s.SampleTypeId) ?? "(unknown)",
                users.GetValueOrDefault(s.OwnerId), p is null ? null : users.GetValueOrDefault(p.PlacedById), p?.PlacedUtc, s.CreatedUtc,
                at?.FreezerName, at?.Segments.Select(x => x.Label).ToList() ?? [], at?.BoxName, at?.PositionLabel,
                p is null ? "Out of storage" : _locations.DescribeText(p.BoxId, p.Position), fields);
        }

        var rows = placed.Select(p => Row(byId[p.SampleId], p))
            .Concat(byId.Keys.Except(placedIds).Select(id => Row(byId[id], null)))
            .OrderBy(r => r.SampleNumber).ThenBy(r => r.PlacedUtc).ToList();
        return new TabularReportDto(title, rows.Count, rows);
    }
}
