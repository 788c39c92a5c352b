using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Storage;

/// <summary>Box-type geometry management. Editing geometry never re-homes stored samples,
/// and a shrink that would strand a sample is rejected outright (Conflict), never migrated.</summary>
public sealed class BoxTypeService
{
    private readonly IObvaTixDbContext _db;
    private readonly ICurrentUser _currentUser;
    private readonly IAuditLog _audit;

    public BoxTypeService(IObvaTixDbContext db, ICurrentUser currentUser, IAuditLog audit)
    {
        _db = db;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<IReadOnlyList<BoxTypeDto>> ListAsync(bool includeArchived, CancellationToken ct)
    {
        var types = await _db.BoxTypes.AsNoTracking()
            .Where(t => includeArchived || !t.IsArchived)
            .OrderBy(t => t.Rows * t.Columns).ThenBy(t => t.Name)
            .ToListAsync(ct);
        // One grouped read per usage figure, not a query per type.
        var usage = await _db.Boxes.AsNoTracking()
                .GroupBy(b => b.BoxTypeId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Freezers are counted by DefaultBoxTypeId separately from boxes. A type can be in use as
        // a freezer default while no box has it yet.
        var defaults = await _db.Freezers.AsNoTracking()
                .GroupBy(f => f.DefaultBoxTypeId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Types with no boxes or freezers are absent from the grouped dictionaries, and
        // GetValueOrDefault reports them as 0.
        return types.Select(t => ToDto(t, usage.GetValueOrDefault(t.Id), defaults.GetValueOrDefault(t.Id))).ToList();
    }

    public async Task<Result<BoxTypeDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var t = await _db.BoxTypes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (t is null) return Error.NotFound("boxType", id);
        var boxCount = await _db.Boxes.CountAsync(b => b.BoxTypeId == id, ct);
        var freezerCount = await _db.Freezers.CountAsync(f => f.DefaultBoxTypeId == id, ct);
        return ToDto(t, boxCount, freezerCount);
    }

    public async Task<Result<BoxTypeDto>> CreateAsync(BoxTypeRequest request, CancellationToken ct)
    {
        var denied = Access.RequireAdmin(_currentUser);
        if (denied is not null) return denied;
        var type = new BoxType(request.Name, request.Rows, request.Columns, request.DisabledPositions);
        // The duplicate check uses the constructed type's Name, so it compares the form the entity
        // stores, not the raw request value.
        if (await _db.BoxTypes.AnyAsync(x => x.Name == type.Name, ct))
            return Error.Conflict("boxType.duplicate", $"A box type named '{type.Name}' already exists.");
        _db.BoxTypes.Add(type);
        // The audit entry is recorded before SaveChangesAsync, so it is written in the same save
        // as the new type.
        _audit.Record("boxType.created", "BoxType", type.Id,
            $"Box type '{type.Name}' ({type.Rows}x{type.Columns}) created.", null, success: true);
        await _db.SaveChangesAsync(ct);
        return ToDto(type, 0, 0);
    }

    public async Task<Result<BoxTypeDto>> UpdateAsync(Guid id, BoxTypeRequest request, CancellationToken ct)
    {
        var denied = Access.RequireAdmin(_currentUser);
        if (denied is not null) return denied;
        var type = await _db.BoxTypes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (type is null) return Error.NotFound("boxType", id);
        // The expected version is registered on the tracked entity, so a concurrent edit is caught
        // at SaveChangesAsync, not here.
        if (request.Version is { } v) _db.ExpectVersion(type, v);

        // Keeping the type's own name must pass, so only a different type already holding that name is rejected.
        var candidate = new BoxType(request.Name, request.Rows, request.Columns, request.DisabledPositions);
        if (await _db.BoxTypes.AnyAsync(x => x.Name == candidate.Name && x.Id != id, ct))
            return Error.Conflict("boxType.duplicate", $"A box type named '{candidate.Name}' already exists.");
        // Rejected when any sample already stored sits at a position the new geometry leaves
        // unusable. A column-count change is also refused whenever boxes of this type hold any
        // sample, even if every position stays usable.
        if (await CountIncompatiblePlacementsAsync(id, candidate, ct) > 0
            || (candidate.Columns != type.Columns && await HasPlacementsAsync(id, ct)))
            return Error.Conflict("boxType.in_use_conflict",
                "Boxes of this type hold samples that would not fit the new geometry.");

        type.Update(request.Name, request.Rows, request.Columns, request.DisabledPositions);
        _audit.Record("boxType.updated", "BoxType", type.Id, $"Box type '{type.Name}' updated.", request, success: true);
        await _db.SaveChangesAsync(ct);
        // Re-reading after the save returns current usage counts and the version the save
        // produced.
        return (await GetAsync(id, ct)).Value!;
    }

    /// <summary>Deletes a box type no Box or Freezer uses. When some still do, the caller must pick a compatible
    /// replacement: every affected Box and Freezer.DefaultBoxTypeId is re-pointed, and only then is the
    /// type itself removed — never by cascade. A replacement whose geometry cannot hold the stored samples is
    /// rejected (Conflict).</summary>
    public async Task<Result> DeleteAsync(Guid id, DeleteBoxTypeRequest request, CancellationToken ct)
    {
        var denied = Access.RequireAdmin(_currentUser);
        if (denied is not null) return denied;
        var type = await _db.BoxTypes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (type is null) return Error.NotFound("boxType", id);
        var boxCount = await _db.Boxes.CountAsync(b => b.BoxTypeId == id, ct);
        var freezerCount = await _db.Freezers.CountAsync(f => f.DefaultBoxTypeId == id, ct);
        if (boxCount + freezerCount > 0)
        {
            // A missing replacement, or one naming the type being deleted, cannot re-point
            // anything, so the delete is refused with the usage counts.
            if (request.ReplacementBoxTypeId is not { } replacementId || replacementId == id)
                return Error.Conflict("boxType.in_use", $"Used by {boxCount} box(es) and {freezerCount} freezer(s); choose a replacement type.");
            var replacement = await _db.BoxTypes.FirstOrDefaultAsync(x => x.Id == replacementId, ct);
            if (replacement is null) return Error.NotFound("boxType", replacementId);
            // A replacement geometry that would strand a stored sample is rejected rather than silently cleaned up.
            if (await CountIncompatiblePlacementsAsync(id, replacement, ct) > 0
                || (replacement.Columns != type.Columns && await HasPlacementsAsync(id, ct)))
                return Error.Conflict("boxType.replacement_conflict",
                    "The replacement geometry cannot hold the samples stored in boxes of this type.");
            // These bulk updates run as their own statements, outside the change tracker, before
            // the type is removed. The type must no longer be referenced when SaveChangesAsync
            // deletes it, so removal never falls back on a cascade.
            await _db.Boxes.Where(b => b.BoxTypeId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(b => b.BoxTypeId, replacementId), ct);
            await _db.Freezers.Where(f => f.DefaultBoxTypeId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(f => f.DefaultBoxTypeId, replacementId), ct);
        }
        _db.BoxTypes.Remove(type);
        _audit.Record("boxType.deleted", "BoxType", id, $"Box type '{type.Name}' deleted.", request, success: true);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    private async Task<bool> HasPlacementsAsync(Guid typeId, CancellationToken ct)
        => await (from p in _db.SamplePlacements join b in _db.Boxes on p.BoxId equals b.Id where b.BoxTypeId == typeId select p.Position)
            .AnyAsync(ct);

    /// <summary>Counts the distinct positions, held by placements in boxes of <paramref name="typeId"/>, that the
    /// geometry would leave unusable. The query cannot translate <c>geometry.IsUsable(p)</c> into SQL, so the
    /// distinct positions are loaded first and only those primitives are evaluated locally.</summary>
    private async Task<int> CountIncompatiblePlacementsAsync(Guid typeId, BoxType geometry, CancellationToken ct)
    {
        // Distinct keeps the local IsUsable pass to one check per occupied position. Ten samples
        // sharing a position across many boxes count as one incompatible position.
        var positions = await (from p in _db.SamplePlacements join b in _db.Boxes on p.BoxId equals b.Id where b.BoxTypeId == typeId select p.Position).Distinct().ToListAsync(ct);
        return positions.Count(p => !geometry.IsUsable(p));
    }

    /// <summary>
    /// DisabledPositions is sorted so the DTO lists them in a stable order whatever order the
    /// entity holds them in.
    /// </summary>
    public static BoxTypeDto ToDto(BoxType t, int boxCount, int freezerCount) => new(t.Id, t.Name, t.Rows, t.Columns,
        t.Capacity, t.DisabledPositions.Order().ToList(), t.IsArchived, boxCount, freezerCount, t.Version);
}
