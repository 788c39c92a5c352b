/*
 * Validates CSV sample uploads into ImportJob records, and lists, shows and cancels those jobs;
 * every entry point except the list requires an admin. ValidateAsync checks the upload's size,
 * extension, sample type and owner, then reads the bytes with a hard cap and decodes them. It
 * picks a delimiter and date format and runs AnalyzeAsync. It then stages the raw bytes under a
 * new name in the import directory and saves the job with its report serialized as JSON.
 * ToDtoAsync reads that JSON back with the same serializer options, and CancelAsync deletes the
 * staged file. MaterializeBoxes adds one new Box per distinct freezer, path and slot among
 * placements that have no existing box.
 */
using System.Text.Json;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Application.Samples;
using ObvaTix.Application.Storage;
using ObvaTix.Domain.DataImport;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ObvaTix.Application.DataExchange;

/// <summary>
/// Bulk sample import from CSV. One upload creates one <see cref="ImportJob"/> that is
/// first *validated* (the file is parsed and every row checked, nothing is stored) and
/// only then *committed* — atomically, after re-validation, so a validation result can
/// never go stale between the two steps.
/// </summary>
public sealed partial class ImportService
{
    /// <summary>
    /// Headers for a storage position, in order: freezer, five levels, box and position within the
    /// box.
    /// </summary>
    public static readonly IReadOnlyList<string> PositionColumns =
        ["freezer", "level 1", "level 2", "level 3", "level 4", "level 5", "box", "pos"];

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same instance serializes
    /// the report here and deserializes it in ToDtoAsync, so both sides stay matched.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IObvaTixDbContext _db;

    private readonly ICurrentUser _currentUser;

    private readonly IClock _clock;

    private readonly IAuditLog _audit;

    private readonly IAppPaths _paths;

    private readonly SampleService _sampleService;

    private readonly LocationResolver _locations;

    private readonly ILogger<ImportService> _logger;

    private readonly ImportOptions _options;

    private readonly SampleOptions _sampleOptions;

    public ImportService(IObvaTixDbContext db, ICurrentUser currentUser, IClock clock, IAuditLog audit,
        IAppPaths paths, SampleService sampleService, LocationResolver locations, IOptions<ImportOptions> importOptions,
        IOptions<SampleOptions> sampleOptions, ILogger<ImportService> logger)
    {
        _db = db;
        _currentUser = currentUser;
        _clock = clock;
        _audit = audit;
        _paths = paths;
        _sampleService = sampleService;
        _locations = locations;
        _logger = logger;
        _options = importOptions.Value;
        _sampleOptions = sampleOptions.Value;
    }

    public async Task<PagedResult<ImportJobDto>> ListAsync(PageRequest page, CancellationToken ct)
    {
        var query = _db.ImportJobs.AsNoTracking();
        // Non-admins get an empty page with a total of 0 rather than an error, unlike GetAsync,
        // which returns the forbidden result.
        if (!Access.IsAdmin(_currentUser))
        {
            return new PagedResult<ImportJobDto>([], page.SafePage, page.SafePageSize, 0);
        }

        var total = await query.CountAsync(ct);
        var jobs = await query.OrderByDescending(j => j.CreatedUtc).Skip(page.Skip).Take(page.SafePageSize).ToListAsync(ct);

        var dtos = new List<ImportJobDto>();
        // Each DTO costs two extra queries for the type and owner names, so a page of N jobs adds
        // 2N round trips; details are off, so no report JSON is parsed here.
        foreach (var job in jobs)
        {
            dtos.Add(await ToDtoAsync(job, includeDetails: false, ct));
        }
        return new PagedResult<ImportJobDto>(dtos, page.SafePage, page.SafePageSize, total);
    }

    public async Task<Result<ImportJobDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var forbidden = Access.RequireAdmin(_currentUser);
        if (forbidden is not null)
        {
            return forbidden;
        }

        var job = await _db.ImportJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == id, ct);
        return job is null ? Error.NotFound("importJob", id) : await ToDtoAsync(job, includeDetails: true, ct);
    }

    public async Task<Result<ImportJobDto>> ValidateAsync(ImportUpload upload, CancellationToken ct)
    {
        var forbidden = Access.RequireAdmin(_currentUser);
        if (forbidden is not null)
        {
            return forbidden;
        }

        // Checks the declared length before anything is read; ReadLimitedAsync enforces the cap
        // again on the bytes actually received.
        if (upload.Length <= 0)
        {
            return Error.Validation("file.empty", "The file is empty.");
        }

        if (upload.Length > _options.MaxFileBytes)
        {
            // Integer division truncates the limit shown, e.g. 15,000,000 bytes is reported as 14
            // MB.
            return Error.Validation("file.too_large", $"The file exceeds the {_options.MaxFileBytes / 1024 / 1024} MB limit.");
        }

        var extension = Path.GetExtension(upload.FileName ?? string.Empty).ToLowerInvariant();
        // Lower-casing lets ".CSV" pass, and a null file name yields an empty extension, which is
        // rejected.
        if (extension is not (".csv" or ".tsv" or ".txt"))
        {
            return Error.Validation("file.type", "Only .csv, .tsv or .txt files can be imported.");
        }

        var type = await _db.SampleTypes.AsNoTracking().Include(t => t.Fields)
            .FirstOrDefaultAsync(t => t.Id == upload.SampleTypeId, ct);
        if (type is null || type.IsArchived)
        {
            return Error.Validation("sampleTypeId.invalid", "Choose an existing, non-archived sample type.");
        }

        // Without an explicit owner, the importing user owns the samples.
        var ownerId = upload.OwnerId ?? _currentUser.UserId;
        if (!await _db.Users.AnyAsync(u => u.Id == ownerId && u.IsActive, ct))
        {
            return Error.Validation("ownerId.invalid", "The owner must be an active user.");
        }

        var bytes = await ReadLimitedAsync(upload.Content, _options.MaxFileBytes, ct);
        if (bytes is null)
        {
            return Error.Validation("file.too_large", "The file exceeds the size limit.");
        }

        // Decode reports whether it fell back to Latin-1; that warning is inserted at index 0 with
        // row 0, so it leads the list as a file-level note.
        var text = Csv.Decode(bytes, out var usedFallback);
        var delimiter = ResolveDelimiter(upload.Delimiter, text);
        // An explicit format on the upload overrides the user's stored preference.
        var dateFormat = upload.DateFormat ?? await UserDateFormatAsync(ct);

        var analysis = await AnalyzeAsync(text, delimiter, type, dateFormat, ct);
        if (usedFallback)
        {
            analysis.Warnings.Insert(0, new ImportIssueDto(0, null,
                "The file is not valid UTF-8; it was read as Latin-1 (Windows). Check accented characters."));
        }

        Directory.CreateDirectory(_paths.ImportDirectory);
        // The staged name is a fresh GUID with a .csv extension whatever the upload's extension
        // was; the original name is kept only in sanitized form on the job.
        var storedName = $"{Guid.CreateVersion7():N}.csv";
        await File.WriteAllBytesAsync(Path.Combine(_paths.ImportDirectory, storedName), bytes, ct);

        var report = new ImportReport([.. analysis.Errors], [.. analysis.Warnings], [.. analysis.Columns],
            [.. analysis.Preview], dateFormat);

        // TotalRows counts accepted plus rejected rows, e.g. 98 planned and 2 rejected gives 100.
        var job = new ImportJob(SafeFileName(upload.FileName), storedName, type.Id, ownerId,
            delimiter.ToString(), analysis.Rows.Count + analysis.RejectedRows, analysis.Errors.Count,
            JsonSerializer.Serialize(report, JsonOptions), analysis.HasPositions);
        _db.ImportJobs.Add(job);
        _audit.Record("import.validated", "ImportJob", job.Id,
            $"CSV '{job.FileName}' validated: {job.TotalRows} row(s), {job.ErrorCount} error(s).");

        await _db.SaveChangesAsync(ct);
        return await ToDtoAsync(job, includeDetails: true, ct);
    }

    public async Task<Result> CancelAsync(Guid id, CancellationToken ct)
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

        // A committed job keeps its status, and any other job is cancelled at the clock's current
        // time. The staged file is removed in both cases.
        if (job.Status != ImportJobStatus.Committed)
        {
            job.Cancel(_clock.UtcNow);
        }
        TryDelete(Path.Combine(_paths.ImportDirectory, job.StoredFileName));

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Only placements without a BoxId need a new box. Rows aiming at the same freezer, path and
    /// slot share one box, and the first such placement supplies its box type and scheme. The boxes
    /// are added to the context but not saved here, and they are returned under the same key so
    /// planned rows can find them.
    /// </summary>
    private Dictionary<(Guid FreezerId, StoragePath Path, int Slot), Box> MaterializeBoxes(IEnumerable<PlannedRow> rows)
    {
        var boxes = new Dictionary<(Guid FreezerId, StoragePath Path, int Slot), Box>();
        foreach (var placement in rows.Select(r => r.Placement).Where(p => p is not null && p.BoxId is null))
        {
            var key = (placement!.FreezerId, placement.Path, placement.Slot);
            if (!boxes.ContainsKey(key))
            {
                var box = new Box(placement.FreezerId, placement.Path, placement.Slot, placement.BoxTypeId, placement.Scheme);
                _db.Boxes.Add(box);
                boxes[key] = box;
            }
        }

        return boxes;
    }

    private async Task<ImportJobDto> ToDtoAsync(ImportJob job, bool includeDetails, CancellationToken ct)
    {
        // Each name query yields null when no row matches, and the DTO carries that null.
        var typeName = await _db.SampleTypes.AsNoTracking()
            .Where(t => t.Id == job.SampleTypeId).Select(t => t.Name).FirstOrDefaultAsync(ct);
        var ownerName = await _db.Users.AsNoTracking()
            .Where(u => u.Id == job.OwnerId).Select(u => u.UserName).FirstOrDefaultAsync(ct);

        ImportReport? report = null;
        // The report is deserialized only when details are requested and JSON is present;
        // otherwise the list fields of the DTO are empty.
        if (includeDetails && !string.IsNullOrEmpty(job.ErrorsJson))
        {
            report = JsonSerializer.Deserialize<ImportReport>(job.ErrorsJson, JsonOptions);
        }

        return new ImportJobDto(job.Id, job.FileName, job.SampleTypeId, typeName, job.OwnerId, ownerName,
            job.Delimiter == "\t" ? "\\t" : job.Delimiter, job.HasPositions, job.Status, job.TotalRows, job.ErrorCount,
            report?.Errors ?? [], report?.Warnings ?? [], report?.Columns ?? [],
            report?.Preview.Select(p => (IReadOnlyDictionary<string, string>)p).ToList() ?? [],
            job.ImportedCount, job.CreatedUtc, job.CompletedUtc, job.FailureReason);
    }

    private async Task<DateFormatStyle> UserDateFormatAsync(CancellationToken ct)
    {
        var format = await _db.UserPreferences.AsNoTracking()
            .Where(p => p.UserId == _currentUser.UserId)
            .Select(p => (DateFormatStyle?)p.DateFormat)
            .FirstOrDefaultAsync(ct);
        // With no preference row, the query yields null and the enum's default value is used.
        return format.GetValueOrDefault();
    }

    /// <summary>
    /// Blank or "auto" sniffs the delimiter from the text. Any other unrecognized string uses only
    /// its first character, e.g. ";;" gives ';'.
    /// </summary>
    private static char ResolveDelimiter(string? requested, string text) => requested switch
    {
        null or "" or "auto" => Csv.DetectDelimiter(text),
        "\\t" or "tab" => '\t',
        "space" => ' ',
        _ => requested[0],
    };

    /// <summary>
    /// Copies the stream in 80 KB chunks and returns null as soon as the total would pass the cap.
    /// For example, with max 100, 64 bytes buffered and 40 more read, the total is 104, so the
    /// result is null; a file of exactly max bytes is accepted.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(Stream stream, long max, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > max)
            {
                return null;
            }
            await buffer.WriteAsync(chunk.AsMemory(0, read), ct);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Backslashes become slashes so a Windows path reduces to its last segment. Characters other
    /// than letters, digits, space, '-', '.' and '_' become '_'. For example, "C:\data\my
    /// file#1.csv" becomes "my file_1.csv". An empty result falls back to "import.csv", and names
    /// over 200 characters keep their last 200, which preserves the extension.
    /// </summary>
    internal static string SafeFileName(string fileName)
    {
        var safe = new string(Path.GetFileName(fileName.Replace('\\', '/'))
            .Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '_')
            .ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = "import.csv";
        }

        return safe.Length <= 200 ? safe : safe.Substring(safe.Length - 200);
    }

    /// <summary>
    /// Only IOException is caught, and it is logged as a warning so that cancelling still completes
    /// and saves.
    /// </summary>
    private void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not delete staged import file");
        }
    }

    /// <summary>
    /// A null BoxId marks a box that does not exist yet and is created by MaterializeBoxes;
    /// Position is the spot within the box.
    /// </summary>
    internal sealed record PlannedPlacement(Guid FreezerId, StoragePath Path, int Slot, Guid? BoxId, Guid BoxTypeId,
        CoordinateScheme Scheme, int Position);

    /// <summary>
    /// Row is the source row number used in issues; Fields holds values keyed by Guid, with null
    /// allowed.
    /// </summary>
    internal sealed record PlannedRow(int Row, string Name, string? Description, string? Barcode,
        Dictionary<Guid, string?> Fields, PlannedPlacement? Placement);

    /// <summary>
    /// Accumulates AnalyzeAsync's results. ValidateAsync takes the total row count as Rows.Count
    /// plus RejectedRows, and the Errors count becomes the job's error count.
    /// </summary>
    internal sealed class Analysis
    {
        public bool HasPositions { get; set; }

        public int RejectedRows { get; set; }

        public List<ImportIssueDto> Errors { get; } = new();

        public List<ImportIssueDto> Warnings { get; } = new();

        public List<string> Columns { get; set; } = new();

        public List<PlannedRow> Rows { get; } = new();

        public List<Dictionary<string, string>> Preview { get; } = new();
    }

    /// <summary>
    /// Pairs a freezer with its layout and the boxes in it, keyed by path and slot within that
    /// single freezer.
    /// </summary>
    private sealed record FreezerContext(Freezer Freezer, FreezerLayout Layout,
        Dictionary<(StoragePath Path, int Slot), Box> Boxes);
}
