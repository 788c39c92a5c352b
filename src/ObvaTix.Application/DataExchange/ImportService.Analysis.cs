using System.Globalization;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.DataExchange;

public sealed partial class ImportService
{
    /// <summary>Number of data rows kept in the preview.</summary>
    private const int PreviewRows = 10;

    /// <summary>
    /// Reads the file and checks every row against the sample type and the storage as they are now.
    /// The header needs a "name" column; "description", "barcode" and the <see cref="PositionColumns"/>
    /// are known, other columns name fields of the type, anything else is ignored with a warning.
    /// Each row is checked by the same rules as a sample created by hand (details, field values,
    /// defaults, required fields, unique barcodes) and, when its freezer cell is filled, needs an
    /// existing freezer, a box slot of its layout and a usable, free position. Boxes missing at a
    /// valid slot are planned with the freezer's default type and scheme. Nothing is stored.
    /// </summary>
    private async Task<Analysis> AnalyzeAsync(string text, char delimiter, SampleType type, DateFormatStyle dateFormat, CancellationToken ct)
    {
        var analysis = new Analysis();
        var records = Csv.Parse(text, delimiter);
        if (records.Count == 0 || records[0].All(string.IsNullOrWhiteSpace))
        {
            analysis.Errors.Add(new ImportIssueDto(0, null, "The file has no header row."));
            return analysis;
        }

        analysis.Columns = records[0].Select(c => c.Trim()).ToList();
        var column = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var fields = new Dictionary<int, SampleFieldDefinition>();
        for (var i = 0; i < analysis.Columns.Count; i++)
        {
            var name = analysis.Columns[i];
            if (!column.TryAdd(name, i))
                analysis.Errors.Add(new ImportIssueDto(0, name, $"Column '{name}' appears twice."));
            else if (name.ToLowerInvariant() is "name" or "description" or "barcode" || PositionColumns.Contains(name.ToLowerInvariant()))
                continue;
            else if (type.Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) is { } field)
                fields[i] = field;
            else
                analysis.Warnings.Add(new ImportIssueDto(0, name, $"Column '{name}' is not a field of '{type.Name}'; it is ignored."));
        }

        if (!column.ContainsKey("name"))
            analysis.Errors.Add(new ImportIssueDto(0, "name", "The file has no 'name' column."));
        analysis.HasPositions = column.ContainsKey("freezer");
        if (analysis.Errors.Count > 0)
        {
            analysis.RejectedRows = records.Count - 1;
            return analysis;
        }

        static string? At(string[] record, int i) => i < record.Length && !string.IsNullOrWhiteSpace(record[i]) ? record[i].Trim() : null;
        string? Cell(string[] record, string name) => column.TryGetValue(name, out var i) ? At(record, i) : null;

        var fileBarcodes = records.Skip(1).Select(r => Cell(r, "barcode")).OfType<string>().Distinct().ToList();
        var usedBarcodes = _sampleOptions.RequireUniqueBarcodes
            ? (await _db.Samples.AsNoTracking().Where(s => s.DeletedUtc == null && s.Barcode != null && fileBarcodes.Contains(s.Barcode))
                .Select(s => s.Barcode!).ToListAsync(ct)).ToHashSet()
            : [];
        var freezers = await _db.Freezers.AsNoTracking().Include(f => f.Levels).ToListAsync(ct);
        var boxTypes = await _db.BoxTypes.AsNoTracking().ToDictionaryAsync(t => t.Id, ct);
        var contexts = new Dictionary<Guid, FreezerContext>();
        // Positions already held in the database or claimed by an earlier row, and new boxes already announced.
        var taken = new HashSet<(Guid FreezerId, StoragePath Path, int Slot, int Position)>();
        var newBoxes = new HashSet<(Guid FreezerId, StoragePath Path, int Slot)>();

        async Task<PlannedPlacement?> PlanAsync(string[] record, int row, string freezerName)
        {
            PlannedPlacement? Fail(string header, string message)
            {
                analysis.Errors.Add(new ImportIssueDto(row, header, message));
                return null;
            }

            var freezer = freezers.FirstOrDefault(f => string.Equals(f.Name, freezerName, StringComparison.OrdinalIgnoreCase));
            if (freezer is null)
                return Fail("freezer", $"There is no freezer '{freezerName}'.");
            if (!contexts.TryGetValue(freezer.Id, out var context))
            {
                var overrides = await _db.StorageOverrides.AsNoTracking().Where(o => o.FreezerId == freezer.Id).ToListAsync(ct);
                var boxes = await _db.Boxes.AsNoTracking().Where(b => b.FreezerId == freezer.Id).ToDictionaryAsync(b => b.Id, ct);
                var boxIds = boxes.Keys.ToList();
                foreach (var p in await _db.SamplePlacements.AsNoTracking().Where(p => boxIds.Contains(p.BoxId)).ToListAsync(ct))
                    taken.Add((freezer.Id, boxes[p.BoxId].Path, boxes[p.BoxId].Slot, p.Position));
                contexts[freezer.Id] = context = new FreezerContext(freezer, freezer.CreateLayout(overrides), boxes.Values.ToDictionary(b => (b.Path, b.Slot)));
            }

            var levels = new int[freezer.LevelCount];
            for (var depth = 1; depth <= levels.Length; depth++)
            {
                if (!int.TryParse(Cell(record, $"level {depth}"), NumberStyles.None, CultureInfo.InvariantCulture, out levels[depth - 1]) || levels[depth - 1] is < 1 or > Limits.MaxChildrenPerNode)
                    return Fail($"level {depth}", $"Level {depth} must be a number from 1 to 999 in freezer '{freezer.Name}'.");
            }

            var path = StoragePath.Of(levels);
            if (!int.TryParse(Cell(record, "box"), NumberStyles.None, CultureInfo.InvariantCulture, out var slot) || !context.Layout.IsValidBoxSlot(path, slot))
                return Fail("box", $"'{path}' box {Cell(record, "box")} is not a box position of freezer '{freezer.Name}'.");

            var box = context.Boxes.GetValueOrDefault((path, slot));
            var boxType = boxTypes[box?.BoxTypeId ?? freezer.DefaultBoxTypeId];
            var scheme = box?.Scheme ?? freezer.DefaultScheme;
            // The label is matched against every label the box can show, so each scheme reads back what it writes.
            var label = Cell(record, "pos");
            var position = Enumerable.Range(0, boxType.Rows * boxType.Columns)
                .FirstOrDefault(p => string.Equals(BoxPositionFormatter.Format(p, boxType.Columns, scheme), label, StringComparison.OrdinalIgnoreCase), -1);
            if (!boxType.IsUsable(position))
                return Fail("pos", $"Position '{label}' does not exist or is disabled in box type '{boxType.Name}'.");
            if (!taken.Add((freezer.Id, path, slot, position)))
                return Fail("pos", $"Position {label} of box {slot} at '{path}' in freezer '{freezer.Name}' is already taken.");
            if (box is null && newBoxes.Add((freezer.Id, path, slot)))
                analysis.Warnings.Add(new ImportIssueDto(row, "box", $"Box {slot} at '{path}' in freezer '{freezer.Name}' does not exist yet; it will be created."));
            return new PlannedPlacement(freezer.Id, path, slot, box?.Id, boxType.Id, scheme, position);
        }

        var seenBarcodes = new HashSet<string>();
        for (var r = 1; r < records.Count; r++)
        {
            var record = records[r];
            if (record.All(string.IsNullOrWhiteSpace))
                continue;
            // Rows are numbered as a spreadsheet shows them, the header being row 1.
            var row = r + 1;
            var errorsBefore = analysis.Errors.Count;
            if (analysis.Preview.Count < PreviewRows)
                analysis.Preview.Add(Enumerable.Range(0, analysis.Columns.Count).ToDictionary(i => analysis.Columns[i], i => i < record.Length ? record[i] : string.Empty));

            var name = Cell(record, "name");
            var description = Cell(record, "description");
            var barcode = Cell(record, "barcode");
            var values = fields.Where(f => At(record, f.Key) is not null).ToDictionary(f => f.Value.Id,
                f => f.Value.FieldType == FieldType.Date ? ToIsoDate(At(record, f.Key)!, dateFormat) : At(record, f.Key));
            try
            {
                // A sample that is never stored runs the creation rules on the row.
                var probe = new Sample(1, type.Id, _currentUser.UserId, name!, description, barcode, isPrivate: false);
                if (_sampleService.ApplyFields(probe, type, values, isNew: true) is { Details: { } details })
                    foreach (var (key, messages) in details)
                        analysis.Errors.Add(new ImportIssueDto(row, type.Fields.FirstOrDefault(f => f.Id.ToString() == key)?.Name, string.Join(" ", messages)));
            }
            catch (DomainException ex)
            {
                analysis.Errors.Add(new ImportIssueDto(row, ex.Code.Split('.')[0], ex.Message));
            }

            if (barcode is not null && _sampleOptions.RequireUniqueBarcodes && (usedBarcodes.Contains(barcode) || !seenBarcodes.Add(barcode)))
                analysis.Errors.Add(new ImportIssueDto(row, "barcode", $"Barcode '{barcode}' is already used."));

            var placement = Cell(record, "freezer") is { } freezerName ? await PlanAsync(record, row, freezerName) : null;
            if (analysis.Errors.Count > errorsBefore)
                analysis.RejectedRows++;
            else
                analysis.Rows.Add(new PlannedRow(row, name!, description, barcode, values, placement));
        }

        return analysis;
    }

    /// <summary>A date written in the chosen style, as ISO; any other text is left for the field's own check.</summary>
    private static string ToIsoDate(string value, DateFormatStyle style) =>
        DateOnly.TryParseExact(value, Csv.DatePattern(style), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value;
}
