using System.Security.Cryptography;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Maintenance;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Users;
using ObvaTix.Infrastructure.Seed;
using ObvaTix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObvaTix.Infrastructure.Persistence;

/// <summary>
/// Prepares the data directory and the database before the server listens: a safety backup
/// before migrating an existing database, the migrations, the built-in administrator and the
/// study catalog.
/// </summary>
public sealed class DatabaseInitializer(
    AppPaths paths,
    IServiceScopeFactory scopeFactory,
    IBackupService backups,
    IPasswordService passwords)
{
    private const string InitialPasswordFileName = "initial-admin-password.txt";

    public async Task InitializeAsync(CancellationToken ct)
    {
        paths.EnsureCreated();
        await using AsyncServiceScope scope = scopeFactory.CreateAsyncScope();
        ObvaTixDbContext db = scope.ServiceProvider.GetRequiredService<ObvaTixDbContext>();

        // A database without applied migrations is new: it has nothing to save and gets the seed data.
        bool fresh = !(await db.Database.GetAppliedMigrationsAsync(ct)).Any();
        if (!fresh && (await db.Database.GetPendingMigrationsAsync(ct)).Any())
        {
            await backups.CreateAsync(BackupKind.PreMigration, null, ct);
        }
        await db.Database.MigrateAsync(ct);

        if (!await db.Users.AnyAsync(u => u.IsSuperAdmin, ct))
        {
            // The file is written before the save, so a failed save never leaves an administrator
            // whose password nobody can read; the next start writes a new one.
            string password = RandomNumberGenerator.GetHexString(20, lowercase: true);
            await File.WriteAllTextAsync(InitialPasswordFile(paths), password, ct);
            db.Users.Add(User.Create("admin", UserRole.Admin, passwords.Hash(password),
                mustChangePassword: true, isSuperAdmin: true));
        }
        if (fresh)
        {
            db.Studies.AddRange(StudyCatalog.Items.Select(s => new Study(s.Code, s.Name)));
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Removes the first-run password file; a missing file is not an error.</summary>
    public static void DeleteInitialPasswordFile(AppPaths paths) => File.Delete(InitialPasswordFile(paths));

    private static string InitialPasswordFile(AppPaths paths) =>
        Path.Combine(paths.DataDirectory, InitialPasswordFileName);
}
