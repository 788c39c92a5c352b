using System.Text.Json;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ObvaTix.Application.DataExchange;

public sealed partial class ImportService
{
    /// <summary>
    /// Commits a validated job in one transaction: the staged file is analysed again and, when no row
    /// has an error, every row becomes a sample of the job's owner (numbered, barcoded and filled as
    /// one created by hand), missing boxes are created and the positions taken, each with its
    /// movement. A file that no longer validates leaves the job Invalid with the new report; a
    /// failure while writing keeps nothing and marks the job failed. The staged file is removed once
    /// the job is committed or failed.
    /// </summary>
    public async Task<Result<ImportJobDto>> CommitAsync(Guid id, CancellationToken ct)
    {
        var forbidden = Access.RequireAdmin(_currentUser);
        if (forbidden is not null)
        {
            return forbidden;
        }

        var job = await _db.ImportJobs.FirstOrDefaultAsync(j => j.Id == id, ct);
        if (job is null)
        {
            return Error.NotFound("importJob", id);
        }

        if (!job.CanCommit)
        {
            return Error.Conflict("import.not_committable", $"Import job is {job.Status} and cannot be committed.");
        }

        var file = Path.Combine(_paths.ImportDirectory, job.StoredFileName);
        if (!File.Exists(file))
        {
            return Error.Conflict("import.file_missing", "The staged file is gone; upload it again.");
        }

        var type = await _db.SampleTypes.AsNoTracking().Include(t => t.Fields).FirstOrDefaultAsync(t => t.Id == job.SampleTypeId, ct);
        if (type is null || type.IsArchived)
        {
            return Error.Validation("sampleTypeId.invalid", "Choose an existing, non-archived sample type.");
        }

        var dateFormat = JsonSerializer.Deserialize<ImportReport>(job.ErrorsJson!, JsonOptions)!.DateFormat;
        await using var tx = await _db.BeginTransactionAsync(ct);
        var analysis = await AnalyzeAsync(Csv.Decode(await File.ReadAllBytesAsync(file, ct), out _), job.Delimiter[0], type, dateFormat, ct);
        if (analysis.Errors.Count > 0)
        {
            job.ReplaceReport(JsonSerializer.Serialize(new ImportReport([.. analysis.Errors], [.. analysis.Warnings], [.. analysis.Columns],
                [.. analysis.Preview], dateFormat), JsonOptions), analysis.Errors.Count);
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return Error.Conflict("import.stale", $"The file no longer validates ({analysis.Errors.Count} error(s)); nothing was imported. See the job's report.");
        }

        try
        {
            var boxes = MaterializeBoxes(analysis.Rows);
            Guid BoxIdOf(PlannedPlacement p) => p.BoxId ?? boxes[(p.FreezerId, p.Path, p.Slot)].Id;
            // The new boxes are saved first, so the movements describe them as they do existing ones.
            await _db.SaveChangesAsync(ct);
            await _locations.PrimeAsync(analysis.Rows.Select(r => r.Placement).OfType<PlannedPlacement>().Select(BoxIdOf), ct);

            var now = _clock.UtcNow;
            var fileBarcodes = analysis.Rows.Select(r => r.Barcode).OfType<string>().ToHashSet();
            foreach (var row in analysis.Rows)
            {
                // An automatic barcode that another row of the file carries (and is not saved yet) is skipped.
                var barcode = row.Barcode ?? await _sampleService.TakeAutoBarcodeAsync(ct);
                while (row.Barcode is null && barcode is not null && fileBarcodes.Contains(barcode))
                    barcode = await _sampleService.TakeAutoBarcodeAsync(ct);
                var sample = new Sample(await _sampleService.NextSampleNumberAsync(ct), type.Id, job.OwnerId, row.Name, row.Description,
                    barcode, isPrivate: false);
                if (_sampleService.ApplyFields(sample, type, row.Fields, isNew: true) is { } fieldError)
                    throw new DomainException(fieldError.Code, $"Row {row.Row}: {fieldError.Message}");
                _db.Samples.Add(sample);

                if (row.Placement is { } planned)
                {
                    var boxId = BoxIdOf(planned);
                    _db.SamplePlacements.Add(sample.AddPlacement(boxId, planned.Position, _currentUser.UserId, now));
                    _db.SampleMovements.Add(new SampleMovement(sample.Id, MovementKind.Placed, null, null, null, boxId, planned.Position,
                        _locations.DescribeText(boxId, planned.Position), _currentUser.UserId, now, $"Imported from '{job.FileName}'."));
                }
            }

            job.MarkCommitted(analysis.Rows.Count, now);
            _audit.Record("import.committed", "ImportJob", job.Id,
                $"CSV '{job.FileName}' imported: {analysis.Rows.Count} sample(s), {boxes.Count} new box(es).");
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (Exception ex) when (ex is DbUpdateException or DomainException)
        {
            // The rollback and the cleared tracker drop every change of the import; only the
            // failure is then written.
            await tx.RollbackAsync(ct);
            _db.DiscardChanges();
            _logger.LogError(ex, "Import job {JobId} failed", id);
            job = await _db.ImportJobs.FirstAsync(j => j.Id == id, ct);
            job.MarkFailed(ex.Message, _clock.UtcNow);
            _audit.Record("import.failed", "ImportJob", job.Id, $"CSV '{job.FileName}' could not be imported.", success: false);
            await _db.SaveChangesAsync(ct);
            TryDelete(file);
            return Error.Conflict("import.failed", $"The import failed and nothing was imported: {ex.Message}");
        }

        TryDelete(file);
        return await ToDtoAsync(job, includeDetails: true, ct);
    }
}
