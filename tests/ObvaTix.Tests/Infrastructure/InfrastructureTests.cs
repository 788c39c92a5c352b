/*
 * Runs the infrastructure against a real SQLite database in a throwaway directory, rebuilding the
 * service container and running the database initializer before each test as at server start. The
 * tests check first-start seeding, optimistic concurrency on study edits, database-level
 * protection of audit events, and the backup create, list, validate and restore cycle.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Maintenance;
using ObvaTix.Domain.Audit;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Users;
using ObvaTix.Infrastructure;
using ObvaTix.Infrastructure.Persistence;
using ObvaTix.Infrastructure.Services;

namespace ObvaTix.Tests.Infrastructure;

/// <summary>The infrastructure over a fresh temporary data directory, initialized as at server start.</summary>
public sealed class InfrastructureTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID in the N format gives each test instance its own directory, so tests never share a
    /// database.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "obvatix-inf-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _services = new ServiceCollection()
            .AddLogging()
            .AddObvaTixInfrastructure(new ConfigurationBuilder().Build(), _dataDirectory)
            .BuildServiceProvider();
        await _services.GetRequiredService<DatabaseInitializer>().InitializeAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        // Pooled SQLite connections can keep the database file open after the provider is
        // disposed; clearing them lets the directory be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDirectory, recursive: true);
    }

    [Fact]
    public async Task Fresh_directory_gets_administrator_password_file_and_studies_once()
    {
        // A second start finds the administrator and seeds nothing again.
        await _services.GetRequiredService<DatabaseInitializer>().InitializeAsync(CancellationToken.None);
        await using var db = Context();

        // SingleAsync throws unless exactly one user exists, so a duplicate administrator from the
        // second start fails here.
        var admin = await db.Users.SingleAsync();
        Assert.True(admin is { UserName: "admin", Role: UserRole.Admin, IsSuperAdmin: true, MustChangePassword: true });
        var paths = _services.GetRequiredService<AppPaths>();
        var password = await File.ReadAllTextAsync(Path.Combine(paths.DataDirectory, "initial-admin-password.txt"));
        // Any result other than Failed passes, so the check does not depend on which success value
        // the service returns.
        Assert.NotEqual(PasswordCheck.Failed, _services.GetRequiredService<IPasswordService>().Verify(admin, password));
        Assert.Equal(82, await db.Studies.CountAsync());

        DatabaseInitializer.DeleteInitialPasswordFile(paths);
        Assert.False(File.Exists(Path.Combine(paths.DataDirectory, "initial-admin-password.txt")));
    }

    [Fact]
    public async Task Edit_with_a_stale_version_is_refused()
    {
        await using var db = Context();
        var study = await db.Studies.FirstAsync();
        study.Update(study.Code, "Renamed");
        // The expected version is set one below the entity's own, so the save's version check
        // cannot match and must be refused.
        db.ExpectVersion(study, study.Version - 1);

        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => db.SaveChangesAsync());
    }

    [Theory]
    [InlineData("UPDATE AuditEvents SET Action = 'changed'")]
    [InlineData("DELETE FROM AuditEvents")]
    public async Task Audit_events_cannot_be_changed_in_the_database(string sql)
    {
        await using var db = Context();
        // A row is inserted first so the UPDATE and DELETE have something to act on; the refusal
        // must come from the database itself as a SqliteException.
        db.AuditEvents.Add(new AuditEvent(DateTime.UtcNow, null, "system", "test", null, null, null, null, null, true));
        await db.SaveChangesAsync();

        await Assert.ThrowsAsync<SqliteException>(() => db.Database.ExecuteSqlRawAsync(sql));
    }

    [Fact]
    public async Task Backup_is_listed_validated_and_restored()
    {
        var backups = _services.GetRequiredService<IBackupService>();
        var backup = await backups.CreateAsync(BackupKind.Manual, "admin", CancellationToken.None);
        Assert.Contains(await backups.ListAsync(CancellationToken.None), b => b.FileName == backup.FileName);
        var path = Path.Combine(_services.GetRequiredService<AppPaths>().BackupDirectory, backup.FileName);
        Assert.True((await backups.ValidateFileAsync(path, CancellationToken.None)).IsValid);
        // No write-ahead log sidecar may sit next to the backup, so the backup file alone holds
        // its data.
        Assert.False(File.Exists(path + "-wal"));

        // The block disposes this context before the restore replaces the database.
        await using (var db = Context())
        {
            db.Studies.Add(new Study("NEW", "Added after the backup"));
            await db.SaveChangesAsync();
        }
        await backups.RestoreAsync(backup.FileName, CancellationToken.None);

        await using var restored = Context();
        // The study added after the backup must be gone, showing the data now comes from the
        // backup file.
        Assert.False(await restored.Studies.AnyAsync(s => s.Code == "NEW"));
    }

    /// <summary>
    /// Each call opens a new scope, so every context is a separate instance with its own change
    /// tracking.
    /// </summary>
    private ObvaTixDbContext Context() => _services.CreateScope().ServiceProvider.GetRequiredService<ObvaTixDbContext>();
}
