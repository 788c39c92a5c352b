/*
 * Runs admin maintenance over the backup service, the database context and the audit log: listing,
 * creating, downloading, uploading, restoring and deleting backups, checking integrity, wiping
 * inventory data and reporting system info. Every public method first checks the caller's role
 * through Access and returns any denial as its result. Most methods then record an audit entry.
 * The two destructive operations, restore and reset, need a typed confirmation word and take a
 * safety backup before changing data, then return that backup's info. Expected failures come back
 * as Error values inside Result.
 */
using System.Reflection;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Application.Reports;
using ObvaTix.Domain.Audit;
using ObvaTix.Domain.DataImport;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Maintenance;

/// <summary>Admin maintenance: backups, restore, integrity checks, and inventory reset.</summary>
public sealed class MaintenanceService(
    IObvaTixDbContext db,
    ICurrentUser currentUser,
    IClock clock,
    IAuditLog audit,
    IBackupService backups,
    IAppPaths paths,
    ReportService reports)
{
    /// <summary>
    /// Confirmation words are compared ordinally, so "restore" or " RESTORE" is rejected; only the
    /// exact uppercase text passes.
    /// </summary>
    public const string RestoreConfirmation = "RESTORE";
    public const string ResetConfirmation = "RESET";

    /// <summary>
    /// Needs only admin rights, not super-admin. It writes no audit entry and does not check
    /// IsSupported.
    /// </summary>
    public async Task<Result<IReadOnlyList<BackupInfo>>> ListBackupsAsync(CancellationToken ct)
    {
        var denied = Access.RequireAdmin(currentUser);
        if (denied is not null) return denied;
        return Result<IReadOnlyList<BackupInfo>>.Success(await backups.ListAsync(ct));
    }

    public async Task<Result<BackupInfo>> CreateBackupAsync(CancellationToken ct)
    {
        var denied = Access.RequireAdmin(currentUser);
        if (denied is not null) return denied;
        // Checked before creating anything, so an unsupported provider yields an Unavailable error
        // rather than reaching CreateAsync.
        if (!backups.IsSupported)
            return Error.Unavailable("backup.unsupported", "Backups are not supported for the configured database provider.");

        var info = await backups.CreateAsync(BackupKind.Manual, currentUser.UserName, ct);
        // Record is paired with the SaveChangesAsync that follows. The rejection and restore paths
        // use RecordNowAsync instead, with no separate save.
        audit.Record("backup.created", "Backup", info.FileName, $"Backup '{info.FileName}' created ({info.SizeBytes} bytes).", null, true);
        await db.SaveChangesAsync(ct);
        return info;
    }

    /// <summary>Returns an open stream of a backup (admin only). Not found if the backup does not exist.</summary>
    public async Task<Result<Stream>> DownloadAsync(string fileName, CancellationToken ct)
    {
        var denied = Access.RequireAdmin(currentUser);
        if (denied is not null) return denied;
        // A null stream means the backup was not found. A non-null stream is returned open and is
        // not disposed here, so the caller owns it.
        var stream = backups.OpenRead(fileName);
        if (stream is null) return Error.NotFound("backup", fileName);
        audit.Record("backup.downloaded", "Backup", fileName, $"Backup '{fileName}' downloaded.", null, true);
        await db.SaveChangesAsync(ct);
        return stream;
    }

    public async Task<Result<BackupInfo>> UploadAsync(Stream content, long length, long maxBytes, CancellationToken ct)
    {
        // Upload, restore, delete and reset need super-admin; list, create, download, integrity
        // check and system info need only admin.
        var denied = Access.RequireSuperAdmin(currentUser);
        if (denied is not null) return denied;
        // The declared length is rejected before any reading; maxBytes is also passed on to
        // StoreUploadAsync.
        if (length > maxBytes)
            return Error.Validation("file.too_large", "The uploaded file exceeds the size limit.");

        var (info, validation) = await backups.StoreUploadAsync(content, maxBytes, currentUser.UserName, ct);
        if (info is null)
        {
            await audit.RecordNowAsync("backup.upload_rejected", "Backup", null, validation.Error, null, false, null, ct);
            // validation.Error may be null, so the message falls back to a generic text. The audit
            // entry above receives the raw value either way.
            return Error.Validation("backup.invalid", validation.Error ?? "The file is not a valid ObvaTix database backup.");
        }
        audit.Record("backup.uploaded", "Backup", info.FileName, $"Backup '{info.FileName}' uploaded and validated.", null, true);
        await db.SaveChangesAsync(ct);
        return info;
    }

    /// <summary>
    /// Restores the database from an existing backup. Validates the backup and creates a pre-restore
    /// safety backup first. Returns that safety backup on success.
    /// </summary>
    public async Task<Result<BackupInfo>> RestoreAsync(RestoreRequest request, CancellationToken ct)
    {
        var denied = Access.RequireSuperAdmin(currentUser);
        if (denied is not null) return denied;

        if (!string.Equals(request.Confirmation, RestoreConfirmation, StringComparison.Ordinal))
            return Error.Validation("confirmation.mismatch", "Type RESTORE to confirm the restore.");

        // The name is matched exactly against listed backups, and the path is then built from the
        // listed entry's FileName rather than straight from the request.
        var all = await backups.ListAsync(ct);
        var target = all.FirstOrDefault(b => b.FileName == request.FileName);
        if (target is null)
            return Error.NotFound("backup", request.FileName);

        var targetPath = Path.Combine(paths.BackupDirectory, target.FileName);
        // The file is validated before the safety backup is taken, so an invalid target creates no
        // extra backup.
        var check = await backups.ValidateFileAsync(targetPath, ct);
        if (!check.IsValid)
            return Error.Validation("backup.invalid", check.Error ?? "Invalid backup.");

        // The safety backup is taken before the restore, so it still exists if RestoreAsync
        // throws.
        var safety = await backups.CreateAsync(BackupKind.PreRestore, currentUser.UserName, ct);
        var actor = currentUser.UserName;

        await backups.RestoreAsync(target.FileName, ct);
        // After the database is replaced, anything the context was tracking from before no longer
        // matches. Discarding it keeps later saves in this scope from writing that stale state.
        db.DiscardChanges();
        // The user name captured before the restore is passed explicitly as the actor to this
        // immediate audit write.
        await audit.RecordNowAsync("backup.restored", "Backup", target.FileName,
            $"Database restored from '{target.FileName}'. Safety copy: '{safety.FileName}'.", null, true, actor, ct);
        return safety;
    }

    public async Task<Result> DeleteBackupAsync(string fileName, CancellationToken ct)
    {
        var denied = Access.RequireSuperAdmin(currentUser);
        if (denied is not null) return denied;
        var deleted = backups.Delete(fileName);
        if (!deleted) return Error.NotFound("backup", fileName);
        audit.Record("backup.deleted", "Backup", fileName, $"Backup '{fileName}' deleted.", null, true);
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result<IntegrityReportDto>> CheckIntegrityAsync(CancellationToken ct)
    {
        var denied = Access.RequireAdmin(currentUser);
        if (denied is not null) return denied;

        var database = await backups.CheckDatabaseAsync(ct);
        var alerts = await reports.IntegrityAlertsAsync(ct);
        // The summary text shows "ok" or "FAILED" for the database check, followed by the alert
        // count.
        audit.Record("maintenance.integrity_checked", null, null,
            $"Integrity check: database {(database.Ok ? "ok" : "FAILED")}, {alerts.Count} alert(s).", null, true);
        await db.SaveChangesAsync(ct);
        return new IntegrityReportDto(database, alerts);
    }

    /// <summary>
    /// Deletes all inventory data (freezers, storage nodes, boxes, samples, placements, movement history,
    /// favorites, storage overrides, sample fields, sample types, import jobs) while preserving users and
    /// security settings. Creates a pre-reset safety backup before deleting anything.
    /// </summary>
    public async Task<Result<BackupInfo>> ResetInventoryAsync(ResetRequest request, CancellationToken ct)
    {
        var denied = Access.RequireSuperAdmin(currentUser);
        if (denied is not null) return denied;

        if (!string.Equals(request.Confirmation, ResetConfirmation, StringComparison.Ordinal))
            return Error.Validation("confirmation.mismatch", "Type RESET to confirm.");

        if (!backups.IsSupported)
            return Error.Unavailable("backup.unsupported", "A backup is required before a reset, but backups are not supported for this database.");

        // The safety backup is made outside the transaction, so it survives even if the deletes
        // below fail and roll back.
        var safety = await backups.CreateAsync(BackupKind.PreReset, currentUser.UserName, ct);

        var tx = await db.BeginTransactionAsync(ct);
        try
        {
            // ExecuteDeleteAsync runs each delete directly in the database without the change
            // tracker. The order removes referencing rows first: movements, placements and field
            // values go before samples.
            await db.SampleMovements.ExecuteDeleteAsync(ct);
            await db.SamplePlacements.ExecuteDeleteAsync(ct);
            await db.SampleFieldValues.ExecuteDeleteAsync(ct);
            await db.Samples.ExecuteDeleteAsync(ct);
            await db.Favorites.ExecuteDeleteAsync(ct);
            await db.Boxes.ExecuteDeleteAsync(ct);
            await db.StorageNodes.ExecuteDeleteAsync(ct);
            await db.StorageOverrides.ExecuteDeleteAsync(ct);
            // User preference rows are kept but have their last freezer and box references cleared
            // before freezers are deleted. Users and their other settings are left alone.
            await db.UserPreferences.ExecuteUpdateAsync(s => s
                .SetProperty(p => p.LastFreezerId, (Guid?)null)
                .SetProperty(p => p.LastBoxId, (Guid?)null), ct);
            await db.Freezers.ExecuteDeleteAsync(ct);
            await db.ImportJobs.ExecuteDeleteAsync(ct);
            await db.SampleFields.ExecuteDeleteAsync(ct);
            await db.SampleTypes.ExecuteDeleteAsync(ct);

            // The audit entry is saved inside the same transaction, so it commits together with
            // the deletes or not at all.
            audit.Record("maintenance.reset", null, null, $"Inventory data reset. Safety backup: '{safety.FileName}'.", null, true);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return safety;
        }
        finally
        {
            // Committed or rolled back (via DisposeAsync) that phase is over either way.
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    /// <summary>Basic, non-sensitive system information for the admin panel.</summary>
    public async Task<Result<SystemInfoDto>> SystemInfoAsync(string environment, string provider, CancellationToken ct)
    {
        var denied = Access.RequireAdmin(currentUser);
        if (denied is not null) return denied;

        // Sum the main database file and its WAL/SHM companions (every *.db* in the data directory).
        long size = 0;
        // If the data directory is missing, no files are summed and the reported size is 0.
        foreach (var file in Directory.Exists(paths.DataDirectory)
                     ? Directory.GetFiles(paths.DataDirectory, "*.db*")
                     : Array.Empty<string>())
        {
            size += new System.IO.FileInfo(file).Length;
        }

        // The version comes from the entry assembly's informational version. Failing that, it uses
        // this assembly's version number, and finally "0.0.0".
        var version = System.Reflection.Assembly.GetEntryAssembly()?
                          .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? typeof(MaintenanceService).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        // The counts run one after another, in argument order. Only Samples leaves out rows with a
        // DeletedUtc value; the other counts include every row.
        return new SystemInfoDto(
            ApplicationVersion: version,
            Environment: environment,
            DatabaseProvider: provider,
            DataDirectory: paths.DataDirectory,
            DatabaseSizeBytes: size,
            Users: await db.Users.CountAsync(ct),
            Freezers: await db.Freezers.CountAsync(ct),
            Samples: await db.Samples.CountAsync(s => s.DeletedUtc == null, ct),
            Placements: await db.SamplePlacements.CountAsync(ct),
            AuditEvents: await db.AuditEvents.CountAsync(ct),
            ServerTimeUtc: clock.UtcNow);
    }
}
