/*
 * Handles storage boxes, their grid DTOs and each user's favourite boxes, working through the
 * injected database context for the current user. Reads gather boxes and then pass through
 * BuildAsync, which joins sample placements, user names, box types and favourites into one BoxDto
 * per box, with a cell for every grid position. EnsureBoxAsync checks the path and slot against
 * the freezer's layout, then returns the existing box or inserts one. If a concurrent insert wins
 * the unique index, it falls back to the winner's row. Writes record an audit entry before
 * SaveChangesAsync. Each method primes the LocationResolver before asking it for freezer names,
 * breadcrumbs or box descriptions.
 */
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Storage;

public sealed class BoxService(IObvaTixDbContext db, ICurrentUser currentUser, IAuditLog audit, IClock clock, LocationResolver locations)
{
    private readonly IObvaTixDbContext _db = db;
    private readonly ICurrentUser _currentUser = currentUser;
    private readonly IAuditLog _audit = audit;
    private readonly IClock _clock = clock;
    private readonly LocationResolver _locations = locations;

    public async Task<IReadOnlyList<BoxDto>> ListAsync(CancellationToken ct)
    {
        // Sorting by freezer, then the five path levels, then slot, lists boxes in storage order.
        // BuildAsync keeps its input order, so the DTOs come back in this order too.
        var boxes = await _db.Boxes.AsNoTracking().OrderBy(b => b.FreezerId).ThenBy(b => b.L1).ThenBy(b => b.L2).ThenBy(b => b.L3).ThenBy(b => b.L4).ThenBy(b => b.L5).ThenBy(b => b.Slot).ToListAsync(ct);
        return await BuildAsync(boxes, ct);
    }

    /// <summary>Canonical box lookup-or-create: the write behind the picker's
    /// "type a fresh path and go". Concurrent callers for the same slot converge on one box
    /// (the unique index is the arbiter; the loser re-reads the winner's row).</summary>
    public async Task<Result<BoxDto>> EnsureAsync(EnsureBoxRequest request, CancellationToken ct)
    {
        var box = await EnsureBoxAsync(request.FreezerId, request.Path, request.Slot, ct);
        // An error passes straight through. On success the box is read again without tracking
        // through GetAsync, so this DTO is built the same way as the listing DTOs.
        return !box.IsSuccess ? box.Error : await GetAsync(box.Value.Id, ct);
    }

    internal async Task<Result<Box>> EnsureBoxAsync(Guid freezerId, string? pathText, int slot, CancellationToken ct)
    {
        // Being signed in is enough here; unlike UpdateAsync and DeleteAsync, RequireWrite is not
        // called.
        if (!_currentUser.IsAuthenticated)
            return Error.Forbidden("You are not allowed to perform this operation.");
        // Boxes are created only inside a real freezer and only at one of its box
        // positions. The defaults come from THAT freezer's own configuration.
        var freezer = await _db.Freezers.Include(f => f.Levels).FirstOrDefaultAsync(f => f.Id == freezerId, ct);
        if (freezer is null)
            return Error.NotFound("freezer", freezerId);
        // The freezer is looked up before the path is parsed, so an unknown freezer reports
        // NotFound even when the path text is also bad.
        if (!StoragePath.TryParse(pathText, out var path))
            return Error.Validation("path.invalid", "Storage path must look like '1.2.3'.");

        // The freezer's storage overrides go into its layout, so whether a path and slot form a
        // box position can depend on them.
        var overrides = await _db.StorageOverrides.AsNoTracking().Where(o => o.FreezerId == freezerId).ToListAsync(ct);
        var layout = freezer.CreateLayout(overrides);
        if (!layout.IsValidBoxSlot(path, slot))
            return Error.Validation("box.invalid_slot", $"'{path}' slot {slot} is not a box position of this freezer.");

        // The lookup matches the slot and all five path levels. This query is tracked, so a found
        // box comes back attached to the context.
        var existing = await _db.Boxes.Where(b => b.FreezerId == freezerId && b.Slot == slot && b.L1 == path.L1 && b.L2 == path.L2 && b.L3 == path.L3 && b.L4 == path.L4 && b.L5 == path.L5).ToListAsync(ct);
        var found = existing.FirstOrDefault();
        if (found is not null)
            return found;

        // A new box starts with the freezer's default box type and numbering scheme.
        var box = new Box(freezerId, path, slot, freezer.DefaultBoxTypeId, freezer.DefaultScheme);
        _db.Boxes.Add(box);
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Two concurrent writers missed each other's row (READ COMMITTED): the
            // unique index rejected the loser's insert. Converge on the winner's box.
            _db.Boxes.Entry(box).State = EntityState.Detached;
            // The failed box is detached first so a later SaveChangesAsync on this context does
            // not try the insert again. If no matching row exists, the failure was not a lost
            // race, and the original exception is rethrown.
            var winner = await _db.Boxes.FirstOrDefaultAsync(b => b.FreezerId == freezerId && b.Slot == slot && b.L1 == path.L1 && b.L2 == path.L2 && b.L3 == path.L3 && b.L4 == path.L4 && b.L5 == path.L5, ct);
            if (winner is null)
                throw;
            return winner;
        }
        return box;
    }

    public async Task<Result<BoxDto>> GetAsync(Guid boxId, CancellationToken ct)
    {
        var box = await _db.Boxes.AsNoTracking().FirstOrDefaultAsync(b => b.Id == boxId, ct);
        if (box is null)
            return Error.NotFound("box", boxId);
        // BuildAsync returns one DTO per input box in order, so a single-box array yields its DTO
        // at index 0.
        return (await BuildAsync(new[] { box }, ct))[0];
    }

    private async Task<List<BoxDto>> BuildAsync(IReadOnlyList<Box> boxes, CancellationToken ct)
    {
        // User names are resolved here because SamplePlacement has no navigation properties.
        var occupants = await (from p in _db.SamplePlacements.AsNoTracking()
                               join s in _db.Samples.AsNoTracking() on p.SampleId equals s.Id
                               join t in _db.SampleTypes.AsNoTracking() on s.SampleTypeId equals t.Id
                               select new Occupant(p.Id, p.BoxId, p.Position, p.PlacedById, p.PlacedUtc, s.Id, s.SampleNumber, s.Name, s.Description, s.Barcode, s.OwnerId, s.IsPrivate, s.SampleTypeId, t.Name, t.Icon)).ToListAsync(ct);
        var userIds = new List<Guid>();
        // Collects each distinct owner and placer id, so user names are fetched in one query. An
        // id with no user row shows as "(unknown)".
        foreach (var o in occupants) foreach (var id in new[] { o.OwnerId, o.PlacedById }) if (!userIds.Contains(id)) userIds.Add(id);
        var me = _currentUser.UserId;
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).Select(u => new { u.Id, u.UserName }).ToDictionaryAsync(u => u.Id, u => u.UserName, ct);
        var isAdmin = Access.IsAdmin(_currentUser);
        var canWrite = Access.CanWrite(_currentUser);
        // Freezer names and breadcrumbs come from the resolver; favourites are the caller's own.
        await _locations.PrimeFreezersAsync(boxes.Select(b => b.FreezerId), ct);
        var favorites = (await _db.Favorites.AsNoTracking().Where(f => f.UserId == me).Select(f => f.BoxId).ToListAsync(ct)).ToHashSet();
        var result = new List<BoxDto>();
        foreach (var box in boxes)
        {
            // The box type is queried once per box. FirstAsync throws if a box's type row does not
            // exist.
            var type = await _db.BoxTypes.AsNoTracking().FirstAsync(t => t.Id == box.BoxTypeId, ct);
            // Keying by position assumes one placement per position in a box. A duplicate would
            // make ToDictionary throw.
            var boxOccupants = occupants.Where(o => o.BoxId == box.Id).ToDictionary(o => o.Position);
            // Occupants outside the typed layout still count toward occupancy.
            var occupancy = boxOccupants.Count;
            // Cells are numbered row by row. With 10 columns, position 23 becomes row 23 / 10 = 2,
            // column 23 % 10 = 3. The first occupant permission goes to admins, or to writers who
            // own the sample. The second also goes to writers who placed it.
            result.Add(new BoxDto(box.Id, box.FreezerId, _locations.GetFreezer(box.FreezerId)?.Name ?? "(unknown)", box.Path.ToString(), box.Slot, box.DisplayName, box.Name,
                box.BoxTypeId, type.Name, type.Rows, type.Columns, type.Capacity, occupancy, box.Scheme,
                Enumerable.Range(0, type.Columns).Select(c => BoxPositionFormatter.ColumnLabel(c, box.Scheme)).ToArray(), Enumerable.Range(0, type.Rows).Select(r => BoxPositionFormatter.RowLabel(r, box.Scheme)).ToArray(),
                _locations.Segments(box.FreezerId, box.Path), favorites.Contains(box.Id), box.Version,
                Enumerable.Range(0, type.Rows * type.Columns).Select(p => new CellDto(p, p / type.Columns, p % type.Columns, BoxPositionFormatter.Format(p, type.Columns, box.Scheme), !type.IsUsable(p),
                    boxOccupants.TryGetValue(p, out var o) ? new CellOccupantDto(o.Id, o.SampleId, o.SampleNumber, o.Name, o.Description, o.Barcode, o.TypeId, o.TypeName, o.Icon,
                    o.OwnerId, users.GetValueOrDefault(o.OwnerId) ?? "(unknown)",
                    o.PlacedById, users.GetValueOrDefault(o.PlacedById) ?? "(unknown)", o.PlacedUtc,
                    o.IsPrivate, isAdmin || (canWrite && o.OwnerId == me), isAdmin || (canWrite && (o.OwnerId == me || o.PlacedById == me))) : null)).ToList()));
        }
        return result;
    }

    public async Task<Result<BoxDto>> UpdateAsync(Guid boxId, UpdateBoxRequest request, CancellationToken ct)
    {
        // RequireWrite returns null when writing is allowed and an error otherwise.
        var access = Access.RequireWrite(_currentUser);
        if (access is not null) return access;

        var box = await _db.Boxes.FirstOrDefaultAsync(b => b.Id == boxId, ct);
        if (box is null) return Error.NotFound("box", boxId);
        // A version check is registered only when the request carries a Version; otherwise the
        // update proceeds without one.
        if (request.Version is { } version) _db.ExpectVersion(box, version);

        // Snapshots the editable fields so the audit entry can show before and after values.
        var before = new { box.Name, box.BoxTypeId, box.Scheme };
        // A null request field leaves that property unchanged.
        if (request.Name is not null) box.Rename(request.Name);
        if (request.Scheme is { } scheme) box.ChangeScheme(scheme);
        if (request.BoxTypeId is { } typeId && typeId != box.BoxTypeId)
        {
            var type = await _db.BoxTypes.FirstOrDefaultAsync(t => t.Id == typeId, ct);
            if (type is null)
                return Error.NotFound("boxType", typeId);
            var currentType = await _db.BoxTypes.AsNoTracking().FirstAsync(t => t.Id == box.BoxTypeId, ct);
            var occupied = await _db.SamplePlacements.Where(p => p.BoxId == boxId).Select(p => p.Position).ToListAsync(ct);
            // Positions are stored as row-major indexes, so a different column count would move
            // samples. Under 10 columns, position 23 is row 2, column 3; under 9 columns it is row
            // 2, column 5. With equal column counts, the occupied positions go to ChangeType.
            if (occupied.Count > 0 && currentType.Columns != type.Columns)
                return Error.Conflict("box.type_change_conflict", "Positions are numbered by row; change the type of a box with a different column count only when it is empty.");
            box.ChangeType(type, occupied);
        }
        _audit.Record("box.updated", "Box", box.Id, $"Box '{box.DisplayName}' updated.", new { Before = before, After = new { box.Name, box.BoxTypeId, box.Scheme } });
        await _db.SaveChangesAsync(ct);
        // The box is read again so the response reflects the saved state, including its new
        // version.
        return await GetAsync(boxId, ct);
    }

    public async Task<Result> DeleteAsync(Guid boxId, CancellationToken ct)
    {
        var access = Access.RequireWrite(_currentUser);
        if (access is not null) return access;
        var box = await _db.Boxes.FirstOrDefaultAsync(b => b.Id == boxId, ct);
        if (box is null)
            return Error.NotFound("box", boxId);
        // A box can only be deleted when it holds no placements.
        if (await _db.SamplePlacements.AnyAsync(p => p.BoxId == boxId, ct))
            return Error.Conflict("box.not_empty", "Remove or move the samples before deleting this box.");
        // ExecuteDeleteAsync runs at once as its own statement, separate from the SaveChangesAsync
        // that removes the box below.
        await _db.Favorites.Where(f => f.BoxId == boxId).ExecuteDeleteAsync(ct);
        _db.Boxes.Remove(box);
        _audit.Record("box.deleted", "Box", box.Id, $"Box '{box.DisplayName}' deleted.");
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<IReadOnlyList<FavoriteDto>> ListFavoritesAsync(CancellationToken ct)
    {
        // Only the current user's favourites are listed, sorted by their own names.
        var favorites = await _db.Favorites.AsNoTracking()
            .Where(f => f.UserId == _currentUser.UserId)
            .OrderBy(f => f.Name)
            .ToListAsync(ct);
        // The favourites' boxes are primed so Map can describe them. A box the resolver cannot
        // find is shown as "(missing box)".
        await _locations.PrimeAsync(favorites.Select(f => f.BoxId), ct);
        return favorites.Select(Map).ToList();
    }

    public async Task<Result<FavoriteDto>> AddFavoriteAsync(CreateFavoriteRequest request, CancellationToken ct)
    {
        var box = await _db.Boxes.AsNoTracking().FirstOrDefaultAsync(b => b.Id == request.BoxId, ct);
        if (box is null)
            return Error.NotFound("box", request.BoxId);

        // A user can favourite a given box only once; a repeat returns a Conflict.
        var exists = await _db.Favorites.AnyAsync(f => f.UserId == _currentUser.UserId && f.BoxId == request.BoxId, ct);
        if (exists)
            return Error.Conflict("favorite.duplicate", "This box is already in your favorites.");

        await _locations.PrimeAsync(new[] { box.Id }, ct);
        // A blank name falls back to the resolver's description of the box. Any name longer than
        // FavoriteNameMax is cut to that length.
        var name = string.IsNullOrWhiteSpace(request.Name) ? _locations.DescribeBox(box) : request.Name;
        if (name.Length > Limits.FavoriteNameMax) name = name[..Limits.FavoriteNameMax];
        var favorite = new Favorite(_currentUser.UserId, box.Id, name, _clock.UtcNow);
        _db.Favorites.Add(favorite);
        await _db.SaveChangesAsync(ct);
        return new FavoriteDto(favorite.Id, box.Id, favorite.Name, _locations.DescribeBox(box), favorite.CreatedUtc);
    }

    public async Task<Result<FavoriteDto>> RenameFavoriteAsync(Guid id, RenameFavoriteRequest request, CancellationToken ct)
    {
        // The user filter makes another user's favourite id return NotFound, not that favourite.
        var favorite = await _db.Favorites.FirstOrDefaultAsync(f => f.Id == id && f.UserId == _currentUser.UserId, ct);
        if (favorite is null)
            return Error.NotFound("favorite", id);

        favorite.Rename(request.Name);
        await _db.SaveChangesAsync(ct);
        await _locations.PrimeAsync(new[] { favorite.BoxId }, ct);
        var box = _locations.GetBox(favorite.BoxId);
        // If the box cannot be resolved, the description is an empty string here, whereas Map uses
        // "(missing box)".
        return new FavoriteDto(favorite.Id, favorite.BoxId, favorite.Name, box is null ? string.Empty : _locations.DescribeBox(box), favorite.CreatedUtc);
    }

    public async Task<Result> DeleteFavoriteAsync(Guid id, CancellationToken ct)
    {
        // The same ownership filter as renaming applies, so users can delete only their own
        // favourites.
        var favorite = await _db.Favorites.FirstOrDefaultAsync(f => f.Id == id && f.UserId == _currentUser.UserId, ct);
        if (favorite is null)
            return Error.NotFound("favorite", id);

        _db.Favorites.Remove(favorite);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }


    private FavoriteDto Map(Favorite f)
    {
        var box = _locations.GetBox(f.BoxId);
        return new FavoriteDto(f.Id, f.BoxId, f.Name, box is null ? "(missing box)" : _locations.DescribeBox(box), f.CreatedUtc);
    }

    /// <summary>
    /// One flattened row per placement, carrying the placement, its sample and the sample type's
    /// name and icon, used to fill cell occupants.
    /// </summary>
    private sealed record Occupant(Guid Id, Guid BoxId, int Position, Guid PlacedById, DateTime PlacedUtc,
        Guid SampleId, long SampleNumber, string Name, string? Description, string? Barcode, Guid OwnerId,
        bool IsPrivate, Guid TypeId, string TypeName, string Icon);
}
