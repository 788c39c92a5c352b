/*
 * Manages SQLite backups of the live database: it creates copies with JSON manifests, lists and
 * streams them, validates uploaded files, restores a backup over the live file, deletes backups
 * and checks the live database. CreateAsync and RestoreAsync both hold the process-wide Gate
 * semaphore while copying, so those two never overlap; listing, validation, upload and deletion do
 * not take it. OpenRead, RestoreAsync and Delete turn caller-supplied names into paths only
 * through ResolveSafe, which combines the name regex with a containment check on the backup
 * directory. Validation compares a file's EF migration history with the migrations known to the
 * running code, rejecting newer schemas, and RestoreAsync then migrates older ones forward.
 * CreateAsync, StoreUploadAsync and RestoreAsync throw NotSupportedException for non-SQLite
 * providers, while CheckDatabaseAsync returns a passing result with a note instead.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Maintenance;
using ObvaTix.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ObvaTix.Infrastructure.Services;

/// <summary>
/// Creates, validates and restores SQLite backups. Backups are written through a single
/// sqlite3_backup each (transactionally consistent) next to a JSON manifest. Uploaded files are
/// validated with integrity_check + the EF migration history before they are kept. Restoring
/// copies the backup over the live database (keeping the live file, so open connections stay
/// usable) and then migrates it up.
/// </summary>
public sealed partial class SqliteBackupService(
    IAppPaths paths,
    IClock clock,
    DatabaseSettings settings,
    IServiceScopeFactory scopeFactory,
    ILogger<SqliteBackupService> logger) : IBackupService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options are used to
    /// write and read manifests, so they round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    // One backup creation or restore at a time across the whole process.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Only the Sqlite provider counts as supported; EnsureSupported and CheckDatabaseAsync both
    /// branch on this.
    /// </summary>
    public bool IsSupported => settings.Provider == DatabaseProvider.Sqlite;

    public async Task<BackupInfo> CreateAsync(BackupKind kind, string? createdBy, CancellationToken ct)
    {
        // The provider check runs before the gate is awaited, so unsupported calls fail at once
        // instead of queueing.
        EnsureSupported();
        // The wait sits outside the try, so a cancelled wait throws without calling Release on a
        // gate it never acquired.
        await Gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(paths.BackupDirectory);
            DateTime now = clock.UtcNow;
            // A Scheduled kind yields a name ending in "-scheduled.db"; lower-casing the kind
            // keeps the name inside the [a-z]+ part of the regex, or ListAsync and ResolveSafe
            // would ignore the file.
            string fileName = string.Create(
                CultureInfo.InvariantCulture,
                $"obvatix-{now:yyyyMMdd-HHmmss-fff}-{kind.ToString().ToLowerInvariant()}.db");
            string finalPath = Path.Combine(paths.BackupDirectory, fileName);

            // The target connection is unpooled, so disposing it closes the handle on the new
            // backup file before it is hashed.
            await using (SqliteConnection source = new(settings.ConnectionString))
            await using (SqliteConnection target = new(new SqliteConnectionStringBuilder
            {
                DataSource = finalPath,
                Pooling = false,
            }.ToString()))
            {
                await source.OpenAsync(ct);
                await target.OpenAsync(ct);
                // Opening the target creates the file, and the backup call then fills it with the
                // whole main database of the source.
                source.BackupDatabase(target);
                // The copy takes the live file's WAL mode; a rollback journal keeps the backup one
                // self-contained file, which read-only opens later leave no -wal/-shm files beside.
                await using SqliteCommand journal = target.CreateCommand();
                journal.CommandText = "PRAGMA journal_mode=DELETE;";
                await journal.ExecuteNonQueryAsync(ct);
            }
            // Pooled connections are cleared after both connections are disposed and before the
            // new file is hashed and reopened.
            SqliteConnection.ClearAllPools();

            FileInfo info = new(finalPath);
            // The hash is taken after the journal-mode change and the close, so it matches the
            // bytes that downloads and ListAsync later see.
            string shaHex = await HashAsync(finalPath, ct);
            // This is the highest MigrationId in the copy, or null when the history table is
            // missing or empty.
            string? schema = await SchemaVersionAsync(finalPath, ct);
            BackupInfo manifest = new(
                fileName, kind, now, createdBy, info.Length, shaHex, schema);
            // The manifest is written last; if that write fails, the .db file stays and ListAsync
            // falls back to values read from the file.
            await File.WriteAllTextAsync(
                ManifestPath(finalPath),
                JsonSerializer.Serialize(manifest, JsonOptions), ct);
            LogBackupCreated(logger, fileName, kind);
            return manifest;
        }
        finally
        {
            // Release in finally keeps a failed backup from leaving the gate held for every later
            // create or restore.
            Gate.Release();
        }
    }

    public async Task<IReadOnlyList<BackupInfo>> ListAsync(CancellationToken ct)
    {
        if (!Directory.Exists(paths.BackupDirectory))
        {
            return [];
        }

        List<BackupInfo> list = [];
        // Manifests (".db.json") and partial uploads (".db.partial") fall outside this pattern,
        // and the regex below drops any other non-backup .db file.
        foreach (string file in Directory.EnumerateFiles(paths.BackupDirectory, "*.db"))
        {
            string name = Path.GetFileName(file);
            // Skipping names the regex rejects keeps the list to files that ResolveSafe would also
            // accept for download, restore or delete.
            if (!IsSafeName(name))
            {
                continue;
            }

            BackupInfo? info = null;
            string manifest = ManifestPath(file);
            if (File.Exists(manifest))
            {
                try
                {
                    // A manifest whose JSON is the literal null also deserializes to null and
                    // takes the fallback below.
                    info = JsonSerializer.Deserialize<BackupInfo>(
                        await File.ReadAllTextAsync(manifest, ct), JsonOptions);
                }
                catch (JsonException)
                {
                    // A corrupt manifest is treated as absent rather than failing the whole
                    // listing.
                    info = null;
                }
            }

            // Files without (or with an unreadable) manifest get size and checksum recomputed
            // from the file itself.
            BackupInfo resolved = info ?? new BackupInfo(
                name, BackupKind.EndOfSession, File.GetCreationTimeUtc(file), null,
                new FileInfo(file).Length, await HashAsync(file, ct), null);
            // Name and size always come from the file itself, overriding the manifest; checksum,
            // kind and creation time still come from the manifest when there is one.
            list.Add(resolved with { FileName = name, SizeBytes = new FileInfo(file).Length });
        }

        // Newest first; for files without a manifest the ordering key is the file system creation
        // time.
        return list.OrderByDescending(b => b.CreatedUtc).ToList();
    }

    /// <summary>
    /// Returns null for names that fail ResolveSafe or do not exist; the caller owns and disposes
    /// the returned stream, and FileShare.Read allows several concurrent readers.
    /// </summary>
    public Stream? OpenRead(string fileName)
    {
        string? path = ResolveSafe(fileName);
        return path is null
            ? null
            : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
    }

    /// <summary>
    /// Checks run from cheapest to most expensive and the first failure ends validation; unlike
    /// RestoreAsync this takes a full path and does no name check.
    /// </summary>
    public async Task<BackupValidation> ValidateFileAsync(string fullPath, CancellationToken ct)
    {
        // The helper returns a completed task so every early exit can read as "return await
        // Invalid(...)".
        Task<BackupValidation> Invalid(string error) => Task.FromResult(
            new BackupValidation(false, error, null, []));

        List<string> warnings = [];

        try
        {
            // SQLite databases start with a fixed 16-byte magic header; anything else is rejected
            // before it is ever opened as a database.
            await using (FileStream header = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] magic = new byte[16];
                int read = await header.ReadAsync(magic.AsMemory(), ct);
                // The 16-byte header is the 15 characters "SQLite format 3" followed by a NUL
                // byte; only the characters are compared, and files shorter than 16 bytes are
                // rejected.
                if (read < 16 || System.Text.Encoding.ASCII.GetString(magic, 0, 15) != "SQLite format 3")
                {
                    return await Invalid("The file is not an SQLite database.");
                }
            }

            // Read-only and unpooled, so validation never writes the candidate file and keeps no
            // handle on it afterwards.
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = fullPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };

            await using (SqliteConnection connection = new(builder.ToString()))
            {
                await connection.OpenAsync(ct);
                await using (SqliteCommand integrity = connection.CreateCommand())
                {
                    integrity.CommandText = "PRAGMA integrity_check;";
                    // A healthy database returns the single row "ok"; otherwise the scalar is the
                    // first problem row, which is passed on in the error text.
                    string? check = (string?)await integrity.ExecuteScalarAsync(ct);
                    if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        return await Invalid($"SQLite integrity check failed: {check}");
                    }
                }

                List<string> applied = [];
                await using (SqliteCommand migrations = connection.CreateCommand())
                {
                    try
                    {
                        // A missing history table raises SqliteException, which is reported below
                        // as a non-ObvaTix file.
                        migrations.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId;";
                        await using SqliteDataReader reader = await migrations.ExecuteReaderAsync(ct);
                        while (await reader.ReadAsync(ct))
                        {
                            applied.Add(reader.GetString(0));
                        }
                    }
                    catch (SqliteException)
                    {
                        return await Invalid(
                            "The file is not a ObvaTix database (no migration history). " +
                            "ezFreezer databases must be imported with the migrator.");
                    }
                }

                // These are the migrations built into the running code, independent of what any
                // database has applied.
                IReadOnlyList<string> known = await KnownMigrationsAsync();
                // Any applied id the code does not know means a newer schema: applied {A, B, C}
                // against known {A, B} gives unknown [C], and the error names C.
                List<string> unknown = applied.Except(known).ToList();
                if (unknown.Count > 0)
                {
                    return new BackupValidation(
                        false,
                        $"The backup was made by a newer ObvaTix version (unknown migration {unknown[0]}).",
                        applied.LastOrDefault(),
                        []);
                }

                // Older backups are fine: startup migrates them. Only guard structure roughly.
                string[] required = ["Users", "Freezers", "Samples", "SamplePlacements"];
                // Each table is looked up in sqlite_master through a bound parameter; the first
                // missing one ends validation.
                foreach (string table in required)
                {
                    await using SqliteCommand tableCmd = connection.CreateCommand();
                    tableCmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$n;";
                    tableCmd.Parameters.AddWithValue("$n", table);
                    // COUNT(*) comes back as a 64-bit integer, which Convert turns into a long for
                    // the zero test.
                    long exists = Convert.ToInt64(await tableCmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
                    if (exists == 0)
                    {
                        return new BackupValidation(
                            false, $"Required table '{table}' is missing.", applied.LastOrDefault(), []);
                    }
                }

                // With no unknown ids left, the gap is a plain count difference: 5 applied against
                // 7 known warns that 2 migration(s) will be applied.
                if (applied.Count < known.Count)
                {
                    warnings.Add($"The backup uses an older schema; {known.Count - applied.Count} migration(s) will be applied after restoring.");
                }

                // SchemaVersion is the last id in the query's ascending MigrationId order, or null
                // if the history table is empty.
                return new BackupValidation(
                    true, null, applied.LastOrDefault(), warnings);
            }
        }
        catch (SqliteException ex)
        {
            // Only SQLite's numeric error code goes into the message, not the exception text.
            return await Invalid("The file could not be opened as a database: " + ex.SqliteErrorCode.ToString(CultureInfo.InvariantCulture));
        }
        finally
        {
            // This finally runs on every exit, including the early invalid returns inside the try.
            SqliteConnection.ClearAllPools();
        }
    }

    public async Task<(BackupInfo? Backup, BackupValidation Validation)> StoreUploadAsync(
        Stream content, long maxBytes, string? createdBy, CancellationToken ct)
    {
        EnsureSupported();
        Directory.CreateDirectory(paths.BackupDirectory);
        DateTime now = clock.UtcNow;
        string fileName = string.Create(
            CultureInfo.InvariantCulture,
            $"obvatix-{now:yyyyMMdd-HHmmss-fff}-uploaded.db");
        string finalPath = Path.Combine(paths.BackupDirectory, fileName);
        // The ".partial" suffix fails the name regex, so ListAsync and ResolveSafe never expose an
        // incomplete upload; CreateNew throws if a partial file with that name already exists.
        string tempPath = finalPath + ".partial";

        try
        {
            await using (FileStream temp = new(tempPath, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await content.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    total += read;
                    // The total is checked before each write, so at most maxBytes reach disk: with
                    // a 100000-byte limit, a second 81920-byte chunk brings the total to 163840
                    // and is never written.
                    if (total > maxBytes)
                    {
                        return (null, new BackupValidation(
                            false, "The uploaded file exceeds the size limit.", null, []));
                    }

                    await temp.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }

            // The temp stream was disposed when its using block ended, so validation opens a
            // complete, closed file.
            BackupValidation validation = await ValidateFileAsync(tempPath, ct);
            if (!validation.IsValid)
            {
                return (null, validation);
            }

            // Move runs only for a valid upload; the finally below then finds no temp file, so
            // only failed or oversized uploads are deleted there.
            File.Move(tempPath, finalPath);
            FileInfo info = new(finalPath);
            BackupInfo manifest = new(
                fileName, BackupKind.Uploaded, now, createdBy, info.Length,
                await HashAsync(finalPath, ct), validation.SchemaVersion);
            await File.WriteAllTextAsync(
                ManifestPath(finalPath),
                JsonSerializer.Serialize(manifest, JsonOptions), ct);
            return (manifest, validation);
        }
        finally
        {
            // Runs on every exit, removing the partial file after a size overflow, a validation
            // failure or an exception.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    public async Task RestoreAsync(string fileName, CancellationToken ct)
    {
        EnsureSupported();
        // Unsafe or nonexistent names both surface as FileNotFoundException.
        string source = ResolveSafe(fileName)
            ?? throw new FileNotFoundException("Backup not found.", fileName);

        // Validation runs before the gate is taken, so an invalid backup is rejected without
        // waiting on a backup or restore in progress.
        BackupValidation validation = await ValidateFileAsync(source, ct);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException(validation.Error);
        }

        await Gate.WaitAsync(ct);
        try
        {
            // Copy the backup over the live database through SQLite itself so the live file keeps
            // its identity (open connections stay usable).
            SqliteConnection.ClearAllPools();
            await using (SqliteConnection src = new(new SqliteConnectionStringBuilder
            {
                DataSource = source,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString()))
            await using (SqliteConnection dst = new(settings.ConnectionString))
            {
                await src.OpenAsync(ct);
                await dst.OpenAsync(ct);
                // The backup call replaces the destination's contents page by page with those of
                // the read-only source.
                src.BackupDatabase(dst);
            }

            // Clearing the pools again means connections opened afterwards are created fresh
            // against the restored content.
            SqliteConnection.ClearAllPools();

            // Bring a restored older backup up to the current schema.
            await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
            // A new scope supplies a fresh DbContext for the migration step.
            ObvaTixDbContext db = scope.ServiceProvider.GetRequiredService<ObvaTixDbContext>();
            // Applies only migrations absent from the restored history; validation has already
            // ruled out newer ones.
            await db.Database.MigrateAsync(ct);
            LogRestored(logger, fileName);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Delete neither checks the provider nor takes the gate; it returns false for unsafe or
    /// missing names and removes the manifest only if one exists.
    /// </summary>
    public bool Delete(string fileName)
    {
        string? path = ResolveSafe(fileName);
        if (path is null)
        {
            return false;
        }

        File.Delete(path);
        string manifest = ManifestPath(path);
        if (File.Exists(manifest))
        {
            File.Delete(manifest);
        }

        return true;
    }

    public async Task<DatabaseCheckResult> CheckDatabaseAsync(CancellationToken ct)
    {
        if (!IsSupported)
        {
            return new DatabaseCheckResult(true, ["Integrity check is only implemented for SQLite."]);
        }

        List<string> lines = [];
        await using (SqliteConnection connection = new(settings.ConnectionString))
        {
            await connection.OpenAsync(ct);

            await using (SqliteCommand integrity = connection.CreateCommand())
            {
                integrity.CommandText = "PRAGMA integrity_check;";
                await using SqliteDataReader reader = await integrity.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // Every row is kept, so several integrity problems appear as several lines.
                    lines.Add("integrity_check: " + reader.GetString(0));
                }
            }

            await using (SqliteCommand fk = connection.CreateCommand())
            {
                // foreign_key_check returns one row per violating row; only the count is reported.
                fk.CommandText = "PRAGMA foreign_key_check;";
                await using SqliteDataReader reader = await fk.ExecuteReaderAsync(ct);
                int count = 0;
                while (await reader.ReadAsync(ct))
                {
                    count++;
                }

                lines.Add($"foreign_key_check: {count} violation(s)");
            }
        }

        // Both exact lines must be present: a healthy database gives "integrity_check: ok" and
        // "foreign_key_check: 0 violation(s)", and any other integrity output makes ok false.
        bool ok = lines.Contains("integrity_check: ok") && lines.Contains("foreign_key_check: 0 violation(s)");
        return new DatabaseCheckResult(ok, lines);
    }

    /// <summary>
    /// The list is materialized before the scope and its DbContext are disposed.
    /// </summary>
    private async Task<IReadOnlyList<string>> KnownMigrationsAsync()
    {
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        ObvaTixDbContext db = scope.ServiceProvider.GetRequiredService<ObvaTixDbContext>();
        return db.Database.GetMigrations().ToList();
    }

    /// <summary>
    /// Opened read-only and unpooled; returns null both when the history table is missing
    /// (SqliteException) and when it has no rows.
    /// </summary>
    private static async Task<string?> SchemaVersionAsync(string file, CancellationToken ct)
    {
        await using SqliteConnection connection = new(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        await connection.OpenAsync(ct);
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId DESC LIMIT 1;";
        try
        {
            return (string?)await cmd.ExecuteScalarAsync(ct);
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    private static async Task<string> HashAsync(string file, CancellationToken ct)
    {
        await using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        // The SHA-256 digest becomes 64 lower-case hex characters, the form stored in manifests.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Returns a full path only when the name matches the backup pattern, stays inside the backup
    /// directory and names an existing file; otherwise null.
    /// </summary>
    private string? ResolveSafe(string fileName)
    {
        if (!IsSafeName(fileName))
        {
            return null;
        }

        string path = Path.GetFullPath(Path.Combine(paths.BackupDirectory, fileName));
        // Appending the separator keeps a sibling directory whose name merely starts with the
        // backup directory's name from passing the prefix test.
        return path.StartsWith(Path.GetFullPath(paths.BackupDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               && File.Exists(path)
            ? path
            : null;
    }

    private static bool IsSafeName(string name) => BackupNameRegex().IsMatch(name);

    /// <summary>
    /// "x.db" maps to "x.db.json", which the "*.db" listing pattern does not pick up.
    /// </summary>
    private static string ManifestPath(string dbPath) => dbPath + ".json";

    private void EnsureSupported()
    {
        if (!IsSupported)
        {
            throw new NotSupportedException("Backups are only implemented for SQLite.");
        }
    }

    /// <summary>
    /// This matches names built by CreateAsync and StoreUploadAsync, such as
    /// "obvatix-YYYYMMDD-HHMMSS-fff-scheduled.db". The milliseconds part is optional. The kind
    /// must be lower-case letters only, which is why CreateAsync lower-cases the enum name.
    /// </summary>
    [GeneratedRegex(@"^obvatix-\d{8}-\d{6}(-\d{3})?-[a-z]+\.db$", RegexOptions.CultureInvariant)]
    private static partial Regex BackupNameRegex();

    /// <summary>
    /// Source-generated logging; restores log at Warning level, creations at Information.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Database backup {FileName} created ({Kind})")]
    private static partial void LogBackupCreated(ILogger logger, string fileName, BackupKind kind);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Database restored from backup {FileName}")]
    private static partial void LogRestored(ILogger logger, string fileName);
}
