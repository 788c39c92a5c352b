/*
 * Keeps in-memory caches of boxes, freezers (with their levels), box types and per-freezer node
 * labels, all read from the database without change tracking, and builds location descriptions
 * from those caches without querying again. PrimeAsync, or Remember, has to run before Describe,
 * Segments or DescribeBox, because an id missing from the caches yields null, an empty segment
 * list or a fallback string. The freezer cache is filled only through PrimeFreezersAsync, which
 * PrimeAsync calls for each batch of boxes.
 */
using System.Globalization;
using ObvaTix.Application.Abstractions;
using ObvaTix.Domain.Storage;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Storage;

/// <summary>
/// A box's coordinates, resolved against its freezer's level definitions (names, radixes, and
/// the custom labels some levels carry).
/// </summary>
public sealed class LocationResolver
{
    /// <summary>The separator the tooling uses between freezers, levels, boxes and positions.</summary>
    public const string Separator = " › ";

    private readonly IObvaTixDbContext _db;
    private readonly Dictionary<Guid, Box> _boxes = new();
    private readonly Dictionary<Guid, Freezer> _freezers = new();
    private readonly Dictionary<Guid, BoxType> _types = new();
    /// <summary>
    /// Maps each freezer to its node paths and custom labels. PrimeFreezersAsync gives a freezer an
    /// empty map when it has no stored nodes.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<StoragePath, string>> _labels = new();

    public LocationResolver(IObvaTixDbContext db) => _db = db;

    /// <summary>Loads the boxes, their freezers, their types and their node labels in batches.</summary>
    public async Task PrimeAsync(IEnumerable<Guid> boxIds, CancellationToken ct)
    {
        // Ids already cached and duplicate ids are dropped, so priming again costs no query.
        var missing = boxIds.Where(id => !_boxes.ContainsKey(id)).Distinct().ToList();
        if (missing.Count == 0) return;

        // Each batch caps the Contains list at 900 ids. For example, 2000 ids run as three rounds
        // of 900, 900 and 200.
        foreach (var batch in missing.Chunk(900))
        {
            var boxes = await _db.Boxes.AsNoTracking().Where(b => batch.Contains(b.Id))
                .ToListAsync(ct);
            foreach (var b in boxes) _boxes[b.Id] = b;

            // Freezers cached in an earlier batch are skipped inside PrimeFreezersAsync.
            await PrimeFreezersAsync(boxes.Select(b => b.FreezerId), ct);

            // Only the type ids of this batch that are not yet cached are fetched.
            var typeIds = boxes.Select(b => b.BoxTypeId).Distinct()
                .Where(id => !_types.ContainsKey(id)).ToList();
            if (typeIds.Count > 0)
            {
                var types = await _db.BoxTypes.AsNoTracking()
                    .Where(t => typeIds.Contains(t.Id)).ToListAsync(ct);
                foreach (var type in types) _types[type.Id] = type;
            }
        }
    }

    public async Task PrimeFreezersAsync(IEnumerable<Guid> freezerIds, CancellationToken ct)
    {
        var missing = freezerIds.Distinct().Where(id => !_freezers.ContainsKey(id)).ToList();
        if (missing.Count == 0) return;

        foreach (var freezer in await _db.Freezers.AsNoTracking().Include(f => f.Levels)
                     .Where(f => missing.Contains(f.Id)).ToListAsync(ct))
            _freezers[freezer.Id] = freezer;

        // One query loads the stored nodes of every newly requested freezer.
        var nodes = await _db.StorageNodes.AsNoTracking()
            .Where(n => missing.Contains(n.FreezerId)).ToListAsync(ct);
        // Every requested id gets a map, even when no freezer row was found, so the indexer below
        // never misses for these freezers.
        foreach (var freezer in missing)
            _labels[freezer] = new Dictionary<StoragePath, string>();
        foreach (var node in nodes)
            _labels[node.FreezerId][node.Path] = node.Label;
    }

    public Box? GetBox(Guid boxId) => _boxes.GetValueOrDefault(boxId);
    public Freezer? GetFreezer(Guid freezerId) => _freezers.GetValueOrDefault(freezerId);
    public BoxType? GetBoxType(Guid typeId) => _types.GetValueOrDefault(typeId);

    /// <summary>Caches things already loaded by a caller.</summary>
    public void Remember(Box box, Freezer freezer, BoxType type)
    {
        _boxes[box.Id] = box;
        // TryAdd keeps a freezer that is already cached, while the box and the type are
        // overwritten. Remember adds no labels, so a freezer known only this way shows positional
        // labels.
        _freezers.TryAdd(freezer.Id, freezer);
        _types[type.Id] = type;
    }

    /// <summary>One segment for every child chosen, a custom label winning over the positional one.</summary>
    public IReadOnlyList<PathSegmentDto> Segments(Guid freezerId, StoragePath path)
    {
        if (!_freezers.TryGetValue(freezerId, out var freezer))
            return Array.Empty<PathSegmentDto>();
        var levels = freezer.OrderedLevels;
        // A freezer without loaded labels falls back to an empty map, so every segment gets its
        // positional label.
        var nodes = _labels.GetValueOrDefault(freezerId) ?? new Dictionary<StoragePath, string>();

        var segments = new List<PathSegmentDto>(path.Depth);
        for (var depth = 1; depth <= path.Depth; depth++)
        {
            // Depths beyond the defined levels get a generic name. For example, depth 4 in a
            // freezer with three levels reads "Level 4".
            var levelName = depth <= levels.Count ? levels[depth - 1].Name : $"Level {depth}";
            var coordinate = path[depth];

            // The label is looked up on the path truncated to the current depth, which is the node
            // chosen at that level.
            var label = nodes.TryGetValue(path.Truncate(depth), out var custom)
                ? custom
                : $"{levelName} {coordinate.ToString(CultureInfo.InvariantCulture)}";
            segments.Add(new PathSegmentDto(depth, levelName, coordinate, label));
        }
        return segments;
    }

    /// <summary>The custom label of a node, or null when it carries none.</summary>
    public string? CustomLabel(Guid freezerId, StoragePath path)
    {
        if (!_labels.TryGetValue(freezerId, out var nodes)) return null;
        return nodes.TryGetValue(path, out var label) ? label : null;
    }

    /// <summary>
    /// Describes <paramref name="position"/> in <paramref name="boxId"/>, or <c>null</c> when the
    /// box is unknown (call <see cref="PrimeAsync"/> first to know every one).
    /// </summary>
    public LocationDto? Describe(Guid boxId, int position)
    {
        if (!_boxes.TryGetValue(boxId, out var box) ||
            !_freezers.TryGetValue(box.FreezerId, out var freezer))
            return null;

        // An uncached box type counts as one column when the position label is formatted.
        var columns = _types.TryGetValue(box.BoxTypeId, out var type) ? type.Columns : 1;
        var segments = Segments(freezer.Id, box.Path);

        var boxLabel = BoxPositionFormatter.Format(position, columns, box.Scheme);
        // Joins the freezer name, each segment label, the box name and the position label with
        // Separator.
        var text = string.Join(Separator,
            new[] { freezer.Name }.Concat(segments.Select(s => s.Label))
                .Append(box.DisplayName).Append(boxLabel));

        return new LocationDto(
            freezer.Id, freezer.Name, box.Path.ToString(), segments,
            box.Id, box.DisplayName, box.Slot, position, boxLabel, text);
    }

    /// <summary>The text location of a position.</summary>
    public string DescribeText(Guid boxId, int position) =>
        Describe(boxId, position)?.Text ?? $"(box {boxId}, position {position})";

    /// <summary>Describes a box by its path.</summary>
    public string DescribeBox(Box box)
    {
        // Without its freezer the box is described by its display name alone.
        if (!_freezers.TryGetValue(box.FreezerId, out var freezer))
            return box.DisplayName;
        var segments = Segments(freezer.Id, box.Path);
        return string.Join(Separator, new[] { freezer.Name }.Concat(segments.Select(s => s.Label))
                                                             .Append(box.DisplayName));
    }
}
