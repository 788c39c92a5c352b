/*
 * Tracks one delimited-file import from validation to its final outcome. The constructor records
 * the validation results and picks the starting status, after which MarkCommitted, MarkFailed,
 * ReplaceReport or Cancel change it. Only a Validated job can be committed. Cancel refuses a
 * Committed job, while MarkFailed and ReplaceReport do not check the status before writing. The
 * methods that end a job stamp CompletedUtc in UTC.
 */
using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.DataImport;

/// <summary>
/// Status values a job can hold; only Validated allows a commit.
/// </summary>
public enum ImportJobStatus
{
    /// <summary>Validated with zero row errors; ready to commit.</summary>
    Validated = 0,

    /// <summary>Validation found errors.</summary>
    Invalid = 1,

    Committed = 2,
    Failed = 3,
    Cancelled = 4,
}

/// <summary>
/// An import of a delimited file into the chosen sample type. A job is
/// validated first and can only be committed when no row has errors.
/// </summary>
public sealed class ImportJob : AuditedEntity
{
    /// <summary>
    /// The parameterless constructor sets non-null defaults, with a comma as the delimiter.
    /// </summary>
    private ImportJob()
    {
        FileName = string.Empty;
        StoredFileName = string.Empty;
        Delimiter = ",";
    }

    public ImportJob(string fileName, string storedFileName, Guid sampleTypeId,
        Guid ownerId, string delimiter, int totalRows, int errorCount,
        string? errorsJson, bool hasPositions)
    {
        // Both file names are trimmed, required and limited to 255 characters, and both ids must
        // be non-empty. The delimiter, counts and error JSON are stored as given.
        FileName = Guard.RequiredText(fileName, nameof(fileName), 255);
        StoredFileName = Guard.RequiredText(storedFileName, nameof(storedFileName), 255);
        SampleTypeId = Guard.NotEmpty(sampleTypeId, nameof(sampleTypeId));
        OwnerId = Guard.NotEmpty(ownerId, nameof(ownerId));
        Delimiter = delimiter;
        TotalRows = totalRows;
        ErrorCount = errorCount;
        ErrorsJson = errorsJson;
        HasPositions = hasPositions;
        // With totalRows 10 and errorCount 0, the job starts Validated. With totalRows 0 and
        // errorCount 0, it starts Invalid, so an empty file can never be committed.
        Status = errorCount == 0 && totalRows > 0 ? ImportJobStatus.Validated : ImportJobStatus.Invalid;
    }

    public string FileName { get; private set; }
    public string StoredFileName { get; private set; }
    public Guid SampleTypeId { get; private set; }
    public Guid OwnerId { get; private set; }
    public string Delimiter { get; private set; }
    public bool HasPositions { get; private set; }
    public int TotalRows { get; private set; }
    public int ErrorCount { get; private set; }
    public string? ErrorsJson { get; private set; }
    public ImportJobStatus Status { get; private set; }
    public int ImportedCount { get; private set; }
    public DateTime? CompletedUtc { get; private set; }
    public string? FailureReason { get; private set; }

    public bool CanCommit => Status == ImportJobStatus.Validated;

    public void MarkCommitted(int importedCount, DateTime utcNow)
    {
        // The check runs before any field is changed, so a refused commit leaves the job
        // untouched.
        EnsureCommittable();
        Status = ImportJobStatus.Committed;
        ImportedCount = importedCount;
        CompletedUtc = Guard.Utc(utcNow);
    }

    public void MarkFailed(string reason, DateTime utcNow)
    {
        Status = ImportJobStatus.Failed;
        // The failure reason keeps at most its first 1000 characters.
        FailureReason = reason.Length > 1000 ? reason[..1000] : reason;
        CompletedUtc = Guard.Utc(utcNow);
    }

    /// <summary>
    /// A report with errors makes a Validated job Invalid; a lower error count never makes an
    /// Invalid job committable.
    /// </summary>
    public void ReplaceReport(string reportJson, int errorCount)
    {
        ErrorsJson = reportJson;
        ErrorCount = errorCount;
        // For Committed, Failed or Cancelled jobs, only the report and count change, even when
        // errorCount is positive.
        if (errorCount > 0 && Status == ImportJobStatus.Validated)
        {
            Status = ImportJobStatus.Invalid;
        }
    }

    public void Cancel(DateTime utcNow)
    {
        // Every status except Committed can be cancelled, including Failed or already Cancelled
        // jobs; in those cases CompletedUtc is overwritten.
        if (Status == ImportJobStatus.Committed)
        {
            throw new DomainException("import.already_committed",
                "A committed import cannot be cancelled.");
        }

        Status = ImportJobStatus.Cancelled;
        CompletedUtc = Guard.Utc(utcNow);
    }

    private void EnsureCommittable()
    {
        if (!CanCommit)
        {
            // The message names the current status, for example "Import job is Invalid and cannot
            // be committed."
            throw new DomainException("import.not_committable",
                $"Import job is {Status} and cannot be committed.");
        }
    }
}
