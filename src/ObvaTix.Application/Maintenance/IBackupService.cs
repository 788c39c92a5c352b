namespace ObvaTix.Application.Maintenance;

/// <summary>
/// Admin backup, restore and recovery of the ObvaTix database.
/// </summary>
public interface IBackupService
{
    /// <summary>Whether this host can run backups.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// createdBy may be null when no user is behind the backup.
    /// </summary>
    Task<BackupInfo> CreateAsync(BackupKind kind, string? createdBy, CancellationToken ct);

    Task<IReadOnlyList<BackupInfo>> ListAsync(CancellationToken ct);

    Stream? OpenRead(string fileName);

    Task<BackupValidation> ValidateFileAsync(string fullPath, CancellationToken ct);

    /// <summary>
    /// maxBytes caps the size of the upload; the result carries both the stored archive and its
    /// validation outcome.
    /// </summary>
    Task<(BackupInfo? Backup, BackupValidation Validation)> StoreUploadAsync(
        Stream content, long maxBytes, string? createdBy, CancellationToken ct);

    Task RestoreAsync(string fileName, CancellationToken ct);

    /// <summary>
    /// Returns whether a file was removed.
    /// </summary>
    bool Delete(string fileName);

    Task<DatabaseCheckResult> CheckDatabaseAsync(CancellationToken ct);
}
