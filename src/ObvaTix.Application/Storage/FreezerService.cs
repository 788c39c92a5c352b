/*
 * Manages freezers and the storage tree inside each one: creating, updating and deleting freezers,
 * per-node child-count overrides, custom node labels, a browsable node view with occupancy, and
 * administrative relocation of boxes or whole nodes. Each operation loads the Freezer with its
 * Levels, builds a FreezerLayout from it plus the freezer's overrides, and validates paths and
 * slots against that layout before it changes anything. Every write method first requires an admin
 * through Access.RequireAdmin; the read methods do no such check. Updates that change the tree's
 * shape run inside a transaction and go through ApplyShapeChangeAsync, which moves, deletes or
 * refuses boxes and drops labels of vanished nodes. The shared LocationResolver has to be primed
 * for the relevant boxes or freezers before its DescribeText, Segments or CustomLabel results are
 * used.
 */
using System.Globalization;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ObvaTix.Application.Storage;

/// <summary>
/// Stateless apart from the injected collaborators, so every method reloads what it needs from the
/// database context rather than relying on earlier calls.
/// </summary>
public sealed class FreezerService
{
    /// <summary>
    /// Static option lists shared by every instance: suggested level names and container kinds from
    /// Freezer, plus the five coordinate schemes, each with a display name and an example
    /// coordinate in that scheme.
    /// </summary>
    public static CatalogsDto Catalogs { get; } = new(
        Freezer.SuggestedLevelNames,
        Freezer.SuggestedContainerKinds,
        new[]
        {
            new CoordinateSchemeDto(CoordinateScheme.Numeric, "Numeric", "31"),
            new CoordinateSchemeDto(CoordinateScheme.NumericNumeric, "Numeric / Numeric", "7 / 4"),
            new CoordinateSchemeDto(CoordinateScheme.AlphaNumeric, "Alpha / Numeric", "G4"),
            new CoordinateSchemeDto(CoordinateScheme.NumericAlpha, "Numeric / Alpha", "7D"),
            new CoordinateSchemeDto(CoordinateScheme.AlphaAlpha, "Alpha / Alpha", "GD")
        });

    /// <summary>
    /// Collaborators set once in the constructor; locations is a cache-backed resolver that must be
    /// primed before it describes or labels anything.
    /// </summary>
    private IObvaTixDbContext db;
    private ICurrentUser currentUser;
    private IClock clock;
    private IAuditLog audit;
    private LocationResolver locations;

    public FreezerService(IObvaTixDbContext db, ICurrentUser currentUser, IClock clock, IAuditLog audit, LocationResolver locations)
    {
        this.db = db;
        this.currentUser = currentUser;
        this.clock = clock;
        this.audit = audit;
        this.locations = locations;
    }

    // ------------------------------------------------------------------
    // Freezers

    public async Task<IReadOnlyList<FreezerDto>> ListAsync(CancellationToken ct)
    {
        // Levels are included because ToDtosAsync needs them for CreateLayout and OrderedLevels;
        // the list is ordered by display number, with name breaking ties.
        List<Freezer> freezers = await this.db.Freezers.AsNoTracking().Include(f => f.Levels)
            .OrderBy(f => f.DisplayNumber)
            .ThenBy(f => f.Name)
            .ToListAsync(ct);
        // All statistics come from ToDtosAsync, which batches its queries across the whole list
        // instead of querying per freezer.
        return await this.ToDtosAsync(freezers, ct);
    }

    public async Task<Result<FreezerDto>> GetAsync(Guid id, CancellationToken ct)
    {
        Freezer? freezer = await this.db.Freezers.AsNoTracking().Include(f => f.Levels)
            .FirstOrDefaultAsync(f => f.Id == id, ct);
        // A single freezer reuses the list conversion by wrapping it in a one-element array and
        // taking element 0; a missing id becomes a NotFound error through the Result conversion.
        return freezer is null ? Error.NotFound("freezer", id) : (await this.ToDtosAsync(new[] { freezer }, ct))[0];
    }

    public async Task<Result<FreezerSaveResultDto>> CreateAsync(FreezerRequest request, CancellationToken ct)
    {
        Error? forbidden = Access.RequireAdmin(this.currentUser);
        if (forbidden is not null) {
            return forbidden;
        }

        // No id is passed, so no existing freezer is excluded from the duplicate-name check.
        Error? invalid = await this.ValidateReferencesAsync(request, null, ct);
        if (invalid is not null) {
            return invalid;
        }

        // Without an explicit number the freezer gets the current maximum plus one, e.g. existing
        // numbers 1, 2 and 5 give 6; the cast to int? makes MaxAsync yield null on an empty table,
        // so the first freezer gets 1 instead of an exception.
        int displayNumber = request.DisplayNumber ?? ((await this.db.Freezers.MaxAsync(f => (int?)f.DisplayNumber, ct)) ?? 0) + 1;
        // The constructor takes the shape and defaults; UpdateDetails then fills in location,
        // temperature and container kind, which the constructor does not accept.
        Freezer freezer = new(request.Name, request.Description, request.Levels, request.BoxesPerNode,
            request.DefaultBoxTypeId, request.DefaultScheme, displayNumber);
        freezer.UpdateDetails(request.Name, request.Description, request.Location, request.TemperatureCelsius,
            request.ContainerKind, request.DefaultBoxTypeId, request.DefaultScheme);

        this.db.Freezers.Add(freezer);
        this.audit.Record("freezer.created", "Freezer", freezer.Id, $"Freezer '{freezer.Name}' created.", request, success: true);
        await this.db.SaveChangesAsync(ct);

        // The freshly saved freezer is read back so the returned DTO carries the same computed
        // statistics as a normal read; creation never produces warnings.
        Result<FreezerDto> dto = await this.GetAsync(freezer.Id, ct);
        return new FreezerSaveResultDto(dto.Value, Array.Empty<string>());
    }

    public async Task<Result<FreezerSaveResultDto>> UpdateAsync(Guid id, FreezerRequest request, CancellationToken ct)
    {
        Error? forbidden = Access.RequireAdmin(this.currentUser);
        if (forbidden is not null) {
            return forbidden;
        }

        Freezer? freezer = await this.db.Freezers.Include(f => f.Levels).FirstOrDefaultAsync(f => f.Id == id, ct);
        if (freezer is null) {
            return Error.NotFound("freezer", id);
        }

        // Optimistic concurrency: a save based on an older state must not
        // silently overwrite someone else's change.
        if (request.Version is { } expected) {
            this.db.ExpectVersion(freezer, expected);
        }

        // Passing the freezer's own id lets it keep its current name without tripping the
        // duplicate check; validation also rejects null Levels before Levels.Count is read below.
        Error? invalid = await this.ValidateReferencesAsync(request, id, ct);
        if (invalid is not null) {
            return invalid;
        }

        List<string> warnings = new();
        // Captured before Reconfigure so the level delta, the shape comparison and the audit
        // snapshot all see the old configuration.
        IReadOnlyList<LevelSpec> oldLevels = freezer.LevelSpecs();
        List<StorageConfigurationOverride> overrides = await this.db.StorageOverrides.Where(o => o.FreezerId == id).ToListAsync(ct);

        // Positive when levels are added, negative when removed, e.g. going from 3 levels to 2
        // gives -1.
        int levelDelta = request.Levels.Count - oldLevels.Count;
        if (levelDelta != 0 && overrides.Count > 0) {
            // Overrides are tied to node paths; they have to be removed before
            // the number of levels changes.
            return Error.Conflict("freezer.levels_with_overrides",
                $"Remove the {overrides.Count} configuration override(s) before changing the number of levels.");
        }

        // The transaction covers the intermediate save inside ApplyShapeChangeAsync and the final
        // save; any early return disposes it uncommitted, which rolls back those writes.
        await using IDbContextTransaction tx = await this.db.BeginTransactionAsync(ct);
        {
            // Snapshot for the audit entry, taken before UpdateDetails and Reconfigure change the
            // freezer.
            var before = new { freezer.Name, Levels = oldLevels, freezer.BoxesPerNode };
            freezer.UpdateDetails(request.Name, request.Description, request.Location, request.TemperatureCelsius,
                request.ContainerKind, request.DefaultBoxTypeId, request.DefaultScheme);
            if (request.DisplayNumber is { } displayNumber) {
                freezer.SetDisplayNumber(displayNumber);
            }

            // Compares the request with the freezer before Reconfigure runs, which is why this
            // line precedes it; renaming levels alone is not a shape change, but keeping the depth
            // while changing a count is, e.g. counts [4, 6] to [4, 8].
            bool shapeChanged = levelDelta != 0 || request.BoxesPerNode != freezer.BoxesPerNode
                || !request.Levels.Select(l => l.Count).SequenceEqual(oldLevels.Select(l => l.Count));

            // Must run before CreateLayout so the new layout reflects the requested levels and
            // boxes per node.
            freezer.Reconfigure(request.Levels, request.BoxesPerNode);

            if (shapeChanged) {
                // When the level count changed the overrides list is empty (the guard above
                // returned otherwise), so overrides only shape layouts for same-depth changes.
                FreezerLayout newLayout = freezer.CreateLayout(overrides);

                // Levels are added/removed at the *deepest* level of a uniform
                // branch, so existing paths keep their meaning; map them explicitly.
                Func<StoragePath, StoragePath?> remap = levelDelta switch {
                    > 0 => path => Enumerable.Range(0, levelDelta).Aggregate(path, (acc, _) => acc.Append(1)),
                    < 0 => path => Enumerable.Range(request.Levels.Count + 1, -levelDelta).All(d => path[d] == 1)
                        ? path.Truncate(request.Levels.Count) : null,
                    _ => path => path
                };

                // On a conflict nothing has been committed, so returning here leaves the stored
                // freezer unchanged.
                Error? problem = await this.ApplyShapeChangeAsync(freezer, newLayout, remap, ct);
                if (problem is not null) {
                    return problem;
                }

                if (levelDelta > 0) {
                    // Adding a level keeps existing paths (they get a '.1' appended) and
                    // orphans nothing, but the boxes sit in item 1 of the new level(s).
                    warnings.Add($"{levelDelta} level(s) added; existing boxes were placed in item 1 of the new level(s).");
                }
            }

            // The audit entry pairs the pre-change snapshot with the raw request as the new state.
            this.audit.Record("freezer.updated", "Freezer", freezer.Id, $"Freezer '{freezer.Name}' updated.", new { before, after = request }, success: true);
            await this.db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // Re-read after commit so the returned statistics reflect the reshaped tree.
            Result<FreezerDto> dto = await this.GetAsync(freezer.Id, ct);
            return new FreezerSaveResultDto(dto.Value, warnings);
        }
    }

    public async Task<Result> DeleteAsync(Guid id, DeleteFreezerRequest request, bool releaseSamples, CancellationToken ct)
    {
        Error? forbidden = Access.RequireAdmin(this.currentUser);
        if (forbidden is not null) {
            return forbidden;
        }

        Freezer? freezer = await this.db.Freezers.Include(f => f.Levels).FirstOrDefaultAsync(f => f.Id == id, ct);
        if (freezer is null) {
            return Error.NotFound("freezer", id);
        }

        // The typed confirmation is trimmed and must match the name exactly, case included; a null
        // confirmation never matches.
        if (!string.Equals(request.Confirmation?.Trim(), freezer.Name, StringComparison.Ordinal)) {
            return Error.Validation("confirmation.mismatch", "Type the freezer name exactly to confirm the deletion.");
        }

        // Box ids are gathered first because placements, favorites and location priming are all
        // keyed by box.
        List<Guid> boxIds = await this.db.Boxes.Where(b => b.FreezerId == id).Select(b => b.Id).ToListAsync(ct);
        List<SamplePlacement> placements = await this.db.SamplePlacements.Where(p => boxIds.Contains(p.BoxId)).ToListAsync(ct);

        // Occupied positions block deletion unless the caller explicitly asks to release them.
        if (placements.Count > 0 && !releaseSamples) {
            return Error.Conflict("freezer.not_empty", $"The freezer holds {placements.Count} sample position(s). Move them first or confirm releasing them.");
        }

        await using (IDbContextTransaction tx = await this.db.BeginTransactionAsync(ct)) {
            // Prime the location cache once up front: the movement rows are
            // then described from memory.
            await this.locations.PrimeAsync(boxIds, ct);

            // Release within the deletion transaction, so every placement
            // removed here is still accounted for by its own history row.
            DateTime now = this.clock.UtcNow;
            // Each placement gets an Evicted movement, described from the primed cache
            // while its box still exists.
            foreach (SamplePlacement placement in placements) {
                // The movement records only the source side (box, position and resolved text); the
                // destination fields are null because the sample leaves storage.
                this.db.SampleMovements.Add(new SampleMovement(placement.SampleId, MovementKind.Evicted,
                    placement.BoxId, placement.Position, this.locations.DescribeText(placement.BoxId, placement.Position),
                    null, null, null, this.currentUser.UserId, now, $"Freezer '{freezer.Name}' deleted."));
                this.db.SamplePlacements.Remove(placement);
            }
            // Saves the movement rows and placement removals before the bulk deletes below, which
            // run directly against the database outside the change tracker.
            await this.db.SaveChangesAsync(ct);

            // Favorites and user preferences reference boxes/freezers without a
            // cascade; clear them explicitly.
            await this.db.Favorites.Where(f => boxIds.Contains(f.BoxId)).ExecuteDeleteAsync(ct);
            // Favorites go first and boxes before the freezer row, so no remaining row points at a
            // deleted box or freezer when the final save runs.
            await this.db.Boxes.Where(b => b.FreezerId == id).ExecuteDeleteAsync(ct);
            await this.db.StorageNodes.Where(n => n.FreezerId == id).ExecuteDeleteAsync(ct);
            await this.db.StorageOverrides.Where(o => o.FreezerId == id).ExecuteDeleteAsync(ct);
            // Preferences pointing at this freezer lose both their last freezer and last box,
            // since that box is deleted too.
            await this.db.UserPreferences.Where(p => p.LastFreezerId == id).ExecuteUpdateAsync(s => s
                .SetProperty(p => p.LastFreezerId, (Guid?)null).SetProperty(p => p.LastBoxId, (Guid?)null), ct);

            // The freezer row itself is removed through the change tracker and saved together with
            // the audit entry.
            this.db.Freezers.Remove(freezer);
            this.audit.Record("freezer.deleted", "Freezer", id, $"Freezer '{freezer.Name}' deleted; {placements.Count} position(s) released.", success: true);
            await this.db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return Result.Success();
        }
    }

    // ------------------------------------------------------------------
    // Configuration overrides

    public async Task<Result<IReadOnlyList<OverrideDto>>> ListOverridesAsync(Guid freezerId, CancellationToken ct)
    {
        Freezer? freezer = await this.db.Freezers.AsNoTracking().Include(f => f.Levels)
            .FirstOrDefaultAsync(f => f.Id == freezerId, ct);
        if (freezer is null) {
            return Error.NotFound("freezer", freezerId);
        }

        List<StorageConfigurationOverride> overrides = await this.db.StorageOverrides.AsNoTracking()
            .Where(o => o.FreezerId == freezerId).ToListAsync(ct);
        // Primes labels for the whole freezer so Segments can name each override's host node from
        // memory.
        await this.locations.PrimeFreezersAsync(new[] { freezerId }, ct);
        // Built with no overrides, so DefaultChildCount gives the value each override replaces.
        FreezerLayout layout = freezer.CreateLayout(Array.Empty<StorageConfigurationOverride>());
        IReadOnlyList<StorageLevelDefinition> levels = freezer.OrderedLevels;

        OverrideDto ToDto(StorageConfigurationOverride o)
        {
            // Children of a node at depth n belong to level n, read as levels[n]; e.g. with levels
            // Rack and Shelf, an override on node 3 reads "Shelf(s)", while one on 3.2 has no
            // deeper level and reads "box(es)".
            string childWording = o.Level < levels.Count ? levels[o.Level].Name + "(s)" : "box(es)";
            // The host text is the node's segment labels joined with the resolver's separator.
            string host = string.Join(LocationResolver.Separator, this.locations.Segments(freezerId, o.NodePath).Select(s => s.Label));
            return new OverrideDto(o.Id, o.NodePath.ToString(), o.Level, o.ChildCount,
                layout.DefaultChildCount(o.Level), $"{host} contains {o.ChildCount} {childWording}");
        }

        // Sorted shallowest first, then by each path component in turn, so siblings come out in
        // numeric order.
        return overrides.OrderBy(o => o.Level).ThenBy(o => o.L1).ThenBy(o => o.L2).ThenBy(o => o.L3).ThenBy(o => o.L4).ThenBy(o => o.L5)
            .Select(ToDto).ToList();
    }

    public async Task<Result<IReadOnlyList<OverrideDto>>> SetOverrideAsync(Guid freezerId, SetOverrideRequest request, CancellationToken ct)
    {
        Error? forbidden = Access.RequireAdmin(this.currentUser);
        if (forbidden is not null) {
            return forbidden;
        }

        Freezer? freezer = await this.db.Freezers.Include(f => f.Levels).FirstOrDefaultAsync(f => f.Id == freezerId, ct);
        if (freezer is null) {
            return Error.NotFound("freezer", freezerId);
        }

        // Parsing is checked below together with existence, so every invalid path gets the same
        // error.
        bool parsed = StoragePath.TryParse(request.Path, out StoragePath path);
        List<StorageConfigurationOverride> overrides = await this.db.StorageOverrides.Where(o => o.FreezerId == freezerId).ToListAsync(ct);
        // The current layout includes existing overrides, so a node that exists only because of
        // another override can still be targeted.
        FreezerLayout before = freezer.CreateLayout(overrides);

        // The root cannot carry an override. The path must parse and exist in the layout as it
        // stands, with current overrides applied.
        if (!parsed || path.IsRoot || !before.Contains(path)) {
            return Error.Validation("path.invalid", "The node does not exist in this freezer.");
        }

        StorageConfigurationOverride? existing = overrides.FirstOrDefault(o => o.NodePath == path);
        // The default comes from the node's own depth, not from any override on it.
        int defaultCount = before.DefaultChildCount(path.Depth);

        // A new override equal to the default is refused; an existing override set back to the
        // default is removed below instead.
        if (existing is null && request.ChildCount == defaultCount) {
            return Error.Validation("override.unchanged", "The new value equals the default; nothing to change.");
        }

        await using IDbContextTransaction tx = await this.db.BeginTransactionAsync(ct);
        {
            // existing cannot be null in this branch: a null existing with the default count
            // already returned above.
            if (request.ChildCount == defaultCount) {
                // Back at the default: the override is removed, as an override
                // equal to the default is noise.
                this.db.StorageOverrides.Remove(existing!);
                overrides.Remove(existing!);
            } else if (existing is null) {
                StorageConfigurationOverride added = new(freezerId, path, request.ChildCount);
                this.db.StorageOverrides.Add(added);
                overrides.Add(added);
            } else {
                existing.SetChildCount(request.ChildCount);
            }

            // The layout is rebuilt from the edited override list; paths do not move, so the
            // identity remap only removes boxes in slots that no longer exist or refuses the
            // change if such a box holds samples.
            FreezerLayout after = freezer.CreateLayout(overrides);
            Error? problem = await this.ApplyShapeChangeAsync(freezer, after, p => p, ct);
            if (problem is not null) {
                return problem;
            }

            this.audit.Record("freezer.override_set", "Freezer", freezerId, $"Node {path} of '{freezer.Name}' now has {request.ChildCount} children.", request, success: true);
            await this.db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // Returns the whole refreshed list rather than just the changed override.
            return await this.ListOverridesAsync(freezerId, ct);
        }
    }

    public async Task<Result<IReadOnlyList<OverrideDto>>> RemoveOverrideAsync(Guid freezerId, Guid overrideId, CancellationToken ct)
    {
        Error? forbidden = Access.RequireAdmin(this.currentUser);
        if (forbidden is not null) {
            return forbidden;
        }

        Freezer? freezer = await this.db.Freezers.Include(f => f.Levels).FirstOrDefaultAsync(f => f.Id == freezerId, ct);
        if (freezer is null) {
            return Error.NotFound("freezer", freezerId);
        }

        List<StorageConfigurationOverride> overrides = await this.db.StorageOverrides.Where(o => o.FreezerId == freezerId).ToListAsync(ct);
        StorageConfigurationOverride? target = overrides.FirstOrDefault(o => o.Id == overrideId);

        if (target is null) {
            return Error.NotFound("override", overrideId);
        }

        await using IDbContextTransaction tx = await this.db.BeginTransactionAsync(ct);
        {
            // Taken out of the in-memory list before building the layout, so the node falls back
            // to its default child count.
            overrides.Remove(target);
            this.db.StorageOverrides.Remove(target);

            // Reverting can shrink a node as well as grow it, so occupied boxes outside the
            // default shape still cause a conflict.
            Error? problem = await this.ApplyShapeChangeAsync(freezer, freezer.CreateLayout(overrides), p => p, ct);
            if (problem is not null) {
                return problem;
            }

            this.audit.Record("freezer.override_removed", "Freezer", freezerId, $"Override on node {target.NodePath} of '{freezer.Name}' removed.", success: true);
            await this.db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return await this.ListOverridesAsync(freezerId, ct);
        }
    }

    // ------------------------------------------------------------------
    // Node tree

    public async Task<Result<NodeViewDto>> GetNodeAsync(Guid freezerId, string pathText, CancellationToken ct)
    {
        Freezer? freezer = await this.db.Freezers.AsNoTracking().Include(f => f.Levels)
            .FirstOrDefaultAsync(f => f.Id == freezerId, ct);
        if (freezer is null) {
            return Error.NotFound("freezer", freezerId);
        }
        if (!StoragePath.TryParse(pathText, out StoragePath path)) {
            return Error.Validation("path.invalid", "Storage path must look like '1.2.3'.");
        }

        // Overrides are part of the layout, so a path valid only through an override is still
        // found.
        List<StorageConfigurationOverride> overrides = await this.db.StorageOverrides.AsNoTracking().Where(o => o.FreezerId == freezerId).ToListAsync(ct);
        FreezerLayout layout = freezer.CreateLayout(overrides);
        if (!layout.Contains(path)) {
            return Error.NotFound("node", path.ToString());
        }

        await this.locations.PrimeFreezersAsync(new[] { freezerId }, ct);
        // All boxes of the freezer are loaded and filtered in memory with IsPrefixOf, which runs
        // as ordinary code rather than in the query.
        List<Box> boxes = (await this.db.Boxes.AsNoTracking().Where(b => b.FreezerId == freezerId).ToListAsync(ct))
            .Where(b => path.IsPrefixOf(b.Path)).ToList();
        List<Guid> boxIds = boxes.Select(b => b.Id).ToList();

        // One grouped query (not a per-child fan-out) supplies the occupied
        // positions of every box under the node.
        Dictionary<Guid, int> occupancy = await this.OccupancyByBoxAsync(boxIds, ct);

        IReadOnlyList<StorageLevelDefinition> levels = freezer.OrderedLevels;
        // The wording for children is the next level's name; at or below the deepest level there
        // is none and the value is null.
        string? levelWording = path.Depth < levels.Count ? levels[path.Depth].Name : null;
        List<NodeChildDto> children = new();
        List<BoxSlotDto> boxSlots = new();

        if (!layout.IsLeaf(path)) {
            int childCount = layout.ChildCount(path);
            for (int child = 1; child <= childCount; child++) {
                StoragePath childPath = path.Append(child);
                string? label = this.locations.CustomLabel(freezerId, childPath);
                // A child's occupancy is the sum over every box anywhere beneath it, taken from
                // the one occupancy dictionary.
                int occupiedPositions = boxes.Where(b => childPath.IsPrefixOf(b.Path)).Sum(b => occupancy.GetValueOrDefault(b.Id));
                // Without a custom label the child reads as level name plus number, e.g. "Shelf
                // 3".
                children.Add(new NodeChildDto(child, childPath.ToString(), label ?? $"{levelWording} {child.ToString(CultureInfo.InvariantCulture)}",
                    label, layout.ChildCount(childPath), layout.TryGetException(childPath, out _), layout.BoxSlotsUnder(childPath), occupiedPositions));
            }
        } else {
            // Only boxes exactly at this leaf are shown, keyed by slot number.
            Dictionary<int, Box> boxBySlot = boxes.Where(b => path == b.Path).ToDictionary(b => b.Slot);
            Dictionary<Guid, BoxType> types = await this.db.BoxTypes.AsNoTracking().ToDictionaryAsync(t => t.Id, ct);
            // Favorites are only looked up for the current user and for boxes under this node.
            HashSet<Guid> favorited = (await this.db.Favorites.AsNoTracking().Where(f => f.UserId == this.currentUser.UserId && boxIds.Contains(f.BoxId))
                .Select(f => f.BoxId).ToListAsync(ct)).ToHashSet();

            int boxCount = layout.ChildCount(path);
            for (int slot = 1; slot <= boxCount; slot++) {
                // A free slot, or a box whose type is unknown, is shown as an empty slot of the
                // freezer's default type; if the default type is also unknown, the slot is left
                // out of the list.
                if (!boxBySlot.TryGetValue(slot, out Box? box) || !types.TryGetValue(box.BoxTypeId, out BoxType? type)) {
                    // An empty slot of the freezer's configured default type, used
                    // when racking a new box there.
                    if (types.TryGetValue(freezer.DefaultBoxTypeId, out BoxType? defaultType)) {
                        boxSlots.Add(new BoxSlotDto(slot, null, $"Box {slot.ToString(CultureInfo.InvariantCulture)}", defaultType.Id, defaultType.Name,
                            defaultType.Rows, defaultType.Columns, defaultType.Capacity, 0, freezer.DefaultScheme, false));
                    }
                    continue;
                }

                // An occupied slot shows the box's own type, scheme and position count, and
                // whether the current user favorited it.
                boxSlots.Add(new BoxSlotDto(slot, box.Id, box.DisplayName, type.Id, type.Name, type.Rows, type.Columns, type.Capacity,
                    occupancy.GetValueOrDefault(box.Id), box.Scheme, favorited.Contains(box.Id)));
            }
        }

        IReadOnlyList<PathSegmentDto> segments = this.locations.Segments(freezerId, path);
        // The root takes the freezer's name as its title and any other node its last segment
        // label; leaves describe their contents as "Box".
        return new NodeViewDto(freezerId, freezer.Name, path.ToString(), path.Depth, layout.IsLeaf(path),
            path.IsRoot ? freezer.Name : segments[^1].Label, layout.IsLeaf(path) ? "Box" : levelWording,
            layout.TryGetException(path, out _), segments, children, boxSlots);
    }

    public async Task<Result<NodeLabelDto>> SetNodeLabelAsync(SetNodeLabelRequest request, CancellationToken ct)
    {
        Error? forbidden = Access.RequireAdmin(this.currentUser);
        if (forbidden is not null) {
            return forbidden;
        }

        Freezer? freezer = await this.db.Freezers.AsNoTracking().Include(f => f.Levels)
            .FirstOrDefaultAsync(f => f.Id == request.FreezerId, ct);
        if (freezer is null) {
            return Error.NotFound("freezer", request.FreezerId);
        }
        // The root has no label of its own, so it is rejected along with unparsable paths.
        if (!StoragePath.TryParse(request.Path, out StoragePath path) || path.IsRoot) {
            return Error.Validation("path.invalid", "Choose a node of level 1 or deeper.");
        }

        List<StorageConfigurationOverride> overrides = await this.db.StorageOverrides.AsNoTracking().Where(o => o.FreezerId == request.FreezerId).ToListAsync(ct);
        if (!freezer.CreateLayout(overrides).Contains(path)) {
            return Error.NotFound("node", path.ToString());
        }

        // Rows are narrowed by freezer and depth in the query and matched on the exact path in
        // memory.
        StorageNode? existing = (await this.db.StorageNodes
            .Where(n => n.FreezerId == request.FreezerId && n.Level == path.Depth).ToListAsync(ct))
            .FirstOrDefault(n => n.Path == path);
        string? label = request.Label?.Trim();

        // Blank, or a label equal to the default the node would have anyway,
        // both read back as no custom label; the row is only for genuine
        // customisations.
        bool isDefault = string.IsNullOrEmpty(label) || label == path.Last.ToString(CultureInfo.InvariantCulture);
        // A default label deletes any stored row instead of storing a copy of the default.
        if (isDefault) {
            if (existing is not null) {
                this.db.StorageNodes.Remove(existing);
            }
        } else if (existing is null) {
            this.db.StorageNodes.Add(new StorageNode(request.FreezerId, path, label));
        } else {
            existing.Relabel(label);
        }

        this.audit.Record("storage.node_labeled", "Freezer", freezer.Id, $"Node {path} of '{freezer.Name}' labeled '{(isDefault ? "(default)" : label)}'.", success: true);
        await this.db.SaveChangesAsync(ct);
        // The returned label is null for a default, matching how an unlabelled node reads back.
        return new NodeLabelDto(freezer.Id, path.ToString(), isDefault ? null : label);
    }

    // ------------------------------------------------------------------
    // Administrative relocation

    public async Task<Result<RelocateResultDto>> RelocateAsync(RelocateRequest request, CancellationToken ct)
    {
        // Admin only; this moves a whole node or box in one transaction.
        Error? forbidden = Access.RequireAdmin(this.currentUser);
        if (forbidden is not null) {
            return forbidden;
        }

        if (!StoragePath.TryParse(request.SourcePath, out StoragePath src) || !StoragePath.TryParse(request.TargetPath, out StoragePath dst)
            || src.IsRoot || dst.IsRoot) {
            return Error.Validation("path.invalid", "Source and target must be nodes of level 1 or deeper.");
        }

        // Giving either slot makes this a box move, which then requires both slots.
        bool boxMove = request.SourceSlot is not null || request.TargetSlot is not null;
        if (boxMove && (request.SourceSlot is null || request.TargetSlot is null)) {
            return Error.Validation("relocate.slot_required", "A box relocation needs both source and target slots.");
        }
        // Only nodes at the same depth can swap places, so both paths keep the same meaning in the
        // tree.
        if (src.Depth != dst.Depth) {
            return Error.Validation("relocate.depth_mismatch", "Source and destination levels do not match.");
        }

        // The storage tree is per freezer; a node can cross freezers as long
        // as the two share the same default shape.
        List<Guid> freezerIds = new[] { request.SourceFreezerId, request.TargetFreezerId }.Distinct().ToList();
        Dictionary<Guid, Freezer> freezers = await this.db.Freezers.Include(f => f.Levels)
            .Where(f => freezerIds.Contains(f.Id)).ToDictionaryAsync(f => f.Id, ct);
        if (!freezers.TryGetValue(request.SourceFreezerId, out Freezer? srcFreezer) || !freezers.TryGetValue(request.TargetFreezerId, out Freezer? dstFreezer)) {
            return Error.NotFound("freezer", null);
        }

        List<StorageConfigurationOverride> allOverrides = await this.db.StorageOverrides
            .Where(o => freezerIds.Contains(o.FreezerId)).ToListAsync(ct);
        FreezerLayout srcLayout = srcFreezer.CreateLayout(allOverrides.Where(o => o.FreezerId == srcFreezer.Id));
        FreezerLayout dstLayout = dstFreezer.CreateLayout(allOverrides.Where(o => o.FreezerId == dstFreezer.Id));

        // Same freezer and same path are refused unless this is a box move to a different slot
        // within that leaf.
        if (srcFreezer.Id == dstFreezer.Id && src == dst && !(boxMove && request.SourceSlot != request.TargetSlot)) {
            return Error.Validation("relocate.same", "Source and destination must be different.");
        }

        // ----- Resolve and validate before mutating -----
        if (boxMove) {
            // Box moves only need valid leaf slots; the shape and override checks below apply only
            // to node moves.
            if (!srcLayout.IsValidBoxSlot(src, request.SourceSlot!.Value) || !dstLayout.IsValidBoxSlot(dst, request.TargetSlot!.Value)) {
                return Error.Validation("relocate.invalid_slot", "Box relocation needs valid leaf nodes and slots.");
            }
        } else {
            if (!srcLayout.Contains(src) || !dstLayout.Contains(dst)) {
                return Error.Validation("path.invalid", "Source or destination node does not exist.");
            }
            // Crossing freezers needs matching default shapes so rebased paths stay valid in the
            // destination.
            if (srcFreezer.Id != dstFreezer.Id && !srcLayout.HasSameDefaultShape(dstLayout)) {
                return Error.Conflict("relocate.shape_mismatch", "Source and destination freezers have different configurations.");
            }
            // Subtrees carrying overrides are refused on either side, since overrides stay
            // attached to their own paths and would not travel with the moved node.
            if (srcLayout.HasExceptionsAtOrBelow(src)) {
                return Error.Conflict("relocate.source_overrides", "The source has configuration override(s).");
            }
            if (dstLayout.HasExceptionsAtOrBelow(dst)) {
                return Error.Conflict("relocate.target_overrides", "The destination has configuration override(s).");
            }
            // Within one freezer a node cannot be moved into its own subtree or onto an ancestor.
            if ((src.IsPrefixOf(dst) || dst.IsPrefixOf(src)) && srcFreezer.Id == dstFreezer.Id) {
                return Error.Validation("relocate.nested", "Source and destination overlap.");
            }
        }

        // Boxes of both freezers are loaded and split in memory, because IsPrefixOf is evaluated
        // as ordinary code.
        List<Box> boxes = (await this.db.Boxes.Where(b => freezerIds.Contains(b.FreezerId)).ToListAsync(ct));
        // A node move takes every box beneath the source; a box move takes only the box in the
        // source slot.
        List<Box> sourceBoxes = boxes.Where(b => b.FreezerId == srcFreezer.Id
            && src.IsPrefixOf(b.Path) && (!boxMove || (b.Path == src && b.Slot == request.SourceSlot))).ToList();
        List<Box> targetBoxes = boxes.Where(b => b.FreezerId == dstFreezer.Id
            && dst.IsPrefixOf(b.Path) && (!boxMove || (b.Path == dst && b.Slot == request.TargetSlot))).ToList();

        List<Guid> targetIds = targetBoxes.Select(b => b.Id).ToList();
        // Destination boxes may exist but must hold no samples; they are deleted below.
        if (await this.db.SamplePlacements.AnyAsync(p => targetIds.Contains(p.BoxId), ct)) {
            return Error.Conflict("relocate.target_not_empty", "The destination is not empty.");
        }

        List<Guid> sourceIds = sourceBoxes.Select(b => b.Id).ToList();
        // Placements stay untracked; they never change, because boxes move with their ids and
        // positions intact.
        List<SamplePlacement> placements = await this.db.SamplePlacements.AsNoTracking().Where(p => sourceIds.Contains(p.BoxId)).ToListAsync(ct);

        await this.locations.PrimeAsync(sourceIds, ct);
        // Source descriptions are captured from the shared resolver before any box moves.
        Dictionary<Guid, string> sourceTexts = placements.ToDictionary(p => p.Id, p => this.locations.DescribeText(p.BoxId, p.Position));

        await using IDbContextTransaction tx = await this.db.BeginTransactionAsync(ct);
        {
            // Clear the target tree. Its samples, if any, were rejected above.
            await this.db.Favorites.Where(f => targetIds.Contains(f.BoxId)).ExecuteDeleteAsync(ct);
            // Tracked removal, saved at the next SaveChangesAsync before any source box takes over
            // those paths and slots.
            this.db.Boxes.RemoveRange(targetBoxes);

            List<StorageNode> nodes = await this.db.StorageNodes.Where(n => freezerIds.Contains(n.FreezerId)).ToListAsync(ct);
            int movedNodes = 0;
            if (!boxMove) {
                // Destination labels are cleared only on node moves; the source labels are carried
                // over below.
                this.db.StorageNodes.RemoveRange(nodes.Where(n => n.FreezerId == dstFreezer.Id && dst.IsPrefixOf(n.Path)));
            }
            // Commits the clearing of the destination before the source boxes and labels are
            // written into it.
            await this.db.SaveChangesAsync(ct);

            // Move the source: a box move goes to the target slot, a node move
            // rebases every path below the source onto the destination.
            foreach (Box box in sourceBoxes) {
                if (boxMove) {
                    box.MoveTo(dstFreezer.Id, dst, request.TargetSlot!.Value);
                } else {
                    box.MoveTo(dstFreezer.Id, box.Path.Rebase(src, dst), box.Slot);
                }
            }
            if (!boxMove) {
                foreach (StorageNode node in nodes.Where(n => n.FreezerId == srcFreezer.Id && src.IsPrefixOf(n.Path))) {
                    node.MoveTo(dstFreezer.Id, node.Path.Rebase(src, dst));
                    movedNodes++;
                }
            }
            await this.db.SaveChangesAsync(ct);

            // A fresh resolver describes the samples where they arrived; the
            // shared one still holds the old locations.
            LocationResolver arrived = new(this.db);
            await arrived.PrimeAsync(sourceIds, ct);

            DateTime now = this.clock.UtcNow;
            foreach (SamplePlacement placement in placements) {
                // Box and position are the same on both sides of the movement; only the location
                // text, from before and after the move, differs.
                this.db.SampleMovements.Add(new SampleMovement(placement.SampleId, MovementKind.Relocated, placement.BoxId, placement.Position,
                    sourceTexts[placement.Id], placement.BoxId, placement.Position, arrived.DescribeText(placement.BoxId, placement.Position),
                    this.currentUser.UserId, now, "Administrative relocation."));
            }

            // The result counts moved boxes, sample positions carried along, and relabelled nodes.
            var result = new RelocateResultDto(sourceBoxes.Count, placements.Count, movedNodes);
            this.audit.Record("storage.relocated", "Freezer", srcFreezer.Id, $"Relocated {sourceBoxes.Count} box(es) with {placements.Count} sample position(s).", new { request, result }, success: true);
            await this.db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return result;
        }
    }

    // ------------------------------------------------------------------
    // Shared helpers

    /// <summary>
    /// Occupied positions per box, grouped in the database rather than
    /// counted with one query per box.
    /// </summary>
    internal async Task<Dictionary<Guid, int>> OccupancyByBoxAsync(IReadOnlyCollection<Guid> boxIds, CancellationToken ct)
    {
        Dictionary<Guid, int> occupancy = new();

        // Chunking keeps each `IN (...)` list within the database's parameter
        // limit on a large instance.
        foreach (Guid[] chunk in boxIds.Chunk(500)) {
            var counts = await this.db.SamplePlacements.AsNoTracking()
                .Where(p => chunk.Contains(p.BoxId))
                .GroupBy(p => p.BoxId)
                .Select(g => new { BoxId = g.Key, Positions = g.Count() })
                .ToListAsync(ct);

            foreach (var entry in counts) {
                // Boxes without placements get no entry, so callers read them with
                // GetValueOrDefault as 0.
                occupancy[entry.BoxId] = entry.Positions;
            }
        }

        return occupancy;
    }

    internal async Task<IReadOnlyList<FreezerDto>> ToDtosAsync(IReadOnlyList<Freezer> freezers, CancellationToken ct)
    {
        List<Guid> ids = freezers.Select(f => f.Id).ToList();
        List<StorageConfigurationOverride> allOverrides = await this.db.StorageOverrides.AsNoTracking()
            .Where(o => ids.Contains(o.FreezerId)).ToListAsync(ct);
        List<Box> allBoxes = await this.db.Boxes.AsNoTracking().Where(b => ids.Contains(b.FreezerId)).ToListAsync(ct);
        // Every box type is loaded once and reused for each freezer's default and each box's own
        // capacity.
        Dictionary<Guid, BoxType> types = await this.db.BoxTypes.AsNoTracking().ToDictionaryAsync(t => t.Id, ct);
        // Positions counts placements per freezer; Samples counts distinct samples, lower when one
        // sample occupies several positions.
        var occupancy = await this.db.SamplePlacements.AsNoTracking()
            .Join(this.db.Boxes, p => p.BoxId, b => b.Id, (p, b) => new { b.FreezerId, p.SampleId })
            .Where(x => ids.Contains(x.FreezerId))
            .GroupBy(x => x.FreezerId)
            .Select(g => new { g.Key, Positions = g.Count(), Samples = g.Select(x => x.SampleId).Distinct().Count() })
            .ToDictionaryAsync(x => x.Key, ct);

        // Capacity: every empty box slot counts with the freezer's default box
        // type, every box in a valid slot with its own type's capacity. Boxes
        // outside a valid slot cannot accept samples and are left out.
        List<FreezerDto> result = new(freezers.Count);
        foreach (Freezer f in freezers)
        {
            FreezerLayout layout = f.CreateLayout(allOverrides.Where(o => o.FreezerId == f.Id));
            long slots = layout.TotalBoxSlots();
            List<Box> occupiable = allBoxes.Where(b => b.FreezerId == f.Id && layout.IsValidBoxSlot(b.Path, b.Slot)).ToList();
            // An unknown default type gives empty slots a capacity of 0.
            int capacityOfOne = types.TryGetValue(f.DefaultBoxTypeId, out BoxType? boxType) ? boxType.Capacity : 0;
            int placedBoxCapacity = occupiable.Sum(b => types.TryGetValue(b.BoxTypeId, out BoxType? type) ? type.Capacity : 0);
            // E.g. 100 slots with 10 placed boxes of total capacity 900 and a default capacity of
            // 81 gives 90 * 81 + 900 = 8190 positions.
            long positionCapacity = (slots - occupiable.Count) * capacityOfOne + placedBoxCapacity;
            // stats stays null for a freezer with no placements, so the sample count below falls
            // back to 0.
            int occupiedPositions = occupancy.TryGetValue(f.Id, out var stats) ? stats.Positions : 0;

            FreezerStatsDto freezerStats = new(slots, occupiable.Count, positionCapacity, occupiedPositions, stats?.Samples ?? 0,
                positionCapacity == 0 ? 0 : Math.Round(occupiedPositions * 100d / positionCapacity, 2));

            result.Add(new FreezerDto(f.Id, f.DisplayNumber, f.Name, f.Description, f.Location, f.TemperatureCelsius, f.ContainerKind,
                f.OrderedLevels.Select(l => new LevelDto(l.Depth, l.Name, l.Count)).ToList(),
                f.BoxesPerNode, f.DefaultBoxTypeId, boxType?.Name, f.DefaultScheme, freezerStats,
                allOverrides.Count(o => o.FreezerId == f.Id), f.CreatedUtc, f.UpdatedUtc, f.Version));
        }

        return result;
    }

    /// <summary>
    /// Maps every box of the freezer onto the new layout. A change that would
    /// leave occupied boxes outside the freezer is rejected; empty boxes that
    /// no longer fit are deleted, the others are moved to their mapped path,
    /// and labels of nodes that no longer exist are dropped.
    /// </summary>
    private async Task<Error?> ApplyShapeChangeAsync(Freezer freezer, FreezerLayout newLayout,
        Func<StoragePath, StoragePath?> remap, CancellationToken ct)
    {
        // Tracked load, so the moves applied below are saved by the caller's SaveChangesAsync.
        List<Box> boxes = await this.db.Boxes.Where(b => b.FreezerId == freezer.Id).ToListAsync(ct);
        Dictionary<Guid, int> occupants = await this.OccupancyByBoxAsync(boxes.Select(b => b.Id).ToList(), ct);

        int orphaned = 0;
        List<Box> toDelete = new();
        List<(Box box, StoragePath target)> moves = new();

        foreach (Box box in boxes) {
            StoragePath? target = remap(box.Path);
            // A box that maps to nothing, or to a slot the new layout lacks, either adds its
            // sample count to the conflict or, when empty, is marked for deletion.
            if (target is null || !newLayout.IsValidBoxSlot(target.Value, box.Slot)) {
                int samples = occupants.GetValueOrDefault(box.Id);
                if (samples > 0) {
                    orphaned += samples;
                } else {
                    toDelete.Add(box);
                }
            } else if (target.Value != box.Path) {
                moves.Add((box, target.Value));
            }
        }

        // Refused before anything is deleted or moved, so a conflict leaves this method's own rows
        // unchanged.
        if (orphaned > 0) {
            return Error.Conflict("freezer.shrink_conflict", $"The change would leave {orphaned} sample position(s) outside the freezer. Move them first.");
        }

        List<Guid> deleteIds = toDelete.Select(b => b.Id).ToList();
        if (deleteIds.Count > 0) {
            // Favorites reference boxes without a cascade: clear them with the
            // boxes they point at.
            await this.db.Favorites.Where(f => deleteIds.Contains(f.BoxId)).ExecuteDeleteAsync(ct);
            this.db.Boxes.RemoveRange(toDelete);
            // Deletions are saved here, inside the caller's transaction, before moved boxes are
            // given new paths.
            await this.db.SaveChangesAsync(ct);
        }

        foreach ((Box box, StoragePath target) in moves) {
            // Moves stay in the change tracker until the caller saves.
            box.MoveTo(freezer.Id, target, box.Slot);
        }

        // Nodes that no longer exist in the tree.
        foreach (StorageNode node in await this.db.StorageNodes.Where(n => n.FreezerId == freezer.Id).ToListAsync(ct)) {
            // Labels are dropped for nodes deeper than the new level count or absent from the new
            // layout, e.g. custom labels on children removed by a smaller override.
            if (node.Path.Depth > newLayout.LevelCount || !newLayout.Contains(node.Path)) {
                this.db.StorageNodes.Remove(node);
            }
        }
        return null;
    }

    private async Task<Error?> ValidateReferencesAsync(FreezerRequest request, Guid? id, CancellationToken ct)
    {
        // Trimmed name; an empty name skips the duplicate check.
        string name = request.Name?.Trim() ?? string.Empty;
        if (name.Length > 0 && await this.db.Freezers.AnyAsync(f => f.Name == name && f.Id != id, ct)) {
            return Error.Conflict("freezer.duplicate", $"A freezer named '{name}' already exists.");
        }

        // The default box type must exist, since capacity and empty-slot display rely on it.
        if (!await this.db.BoxTypes.AnyAsync(t => t.Id == request.DefaultBoxTypeId, ct)) {
            return Error.Validation("defaultBoxTypeId.not_found", "The default box type does not exist.");
        }
        // Checked last; callers read request.Levels only after this returns null.
        if (request.Levels is null) {
            return Error.Validation("levels.required", "At least one level is required.");
        }
        return null;
    }
}
