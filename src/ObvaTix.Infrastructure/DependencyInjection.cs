/*
 * Registers the infrastructure layer's services. It builds the data paths and the database
 * settings once, at registration, and registers those same instances as singletons, so every
 * consumer sees one set of paths and one connection string. The database context and its options
 * are scoped. They are configured through Configure, which accepts only SQLite; any other provider
 * throws when a context is first built, not here. ResolveDatabase has to run before AddDbContext
 * because the options lambda captures its result.
 */
using System;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Printing;
using ObvaTix.Application.Samples;
using ObvaTix.Infrastructure.Persistence;
using ObvaTix.Infrastructure.Printing;
using ObvaTix.Infrastructure.Seed;
using ObvaTix.Infrastructure.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace ObvaTix.Infrastructure;

/// <summary>Wires the data access and services layer; the only place that chooses a database engine.</summary>
public static class DependencyInjection
{
    public static IServiceCollection AddObvaTixInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration,
        string dataDirectory)
    {
        // Configuration is read now, once, so later configuration changes do not reach these
        // instances.
        var paths = new AppPaths(dataDirectory);
        var settings = ResolveDatabase(configuration, paths);

        services.AddSingleton(paths);
        services.AddSingleton<IAppPaths>(paths);
        services.AddSingleton(settings);
        // TryAdd leaves any IClock or ICurrentUser registered before this call in place; the
        // system user is only a fallback.
        services.TryAddSingleton<IClock, SystemClock>();
        services.TryAddScoped<ICurrentUser, SystemCurrentUser>();

        services.AddSingleton<IPasswordService, PasswordService>();
        // The singleton itself is also resolvable.
        services.AddSingleton(sp => (PasswordService)sp.GetRequiredService<IPasswordService>());
        // Built directly with the same paths instance that was registered above.
        services.AddSingleton<IBootstrapCredentialStore>(new BootstrapCredentialStore(paths));

        services.AddDbContext<ObvaTixDbContext>(
            options => Configure(options, settings),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);
        // Forwards the interface to the same scoped instance. Code using IObvaTixDbContext and
        // AuditLog, which takes the concrete class, therefore share one change tracker within a
        // scope.
        services.AddScoped<IObvaTixDbContext>(sp => sp.GetRequiredService<ObvaTixDbContext>());
        services.AddScoped<IAuditLog, AuditLog>();
        services.AddSingleton<ObvaTix.Application.Maintenance.IBackupService, SqliteBackupService>();

        services.Configure<PrintingOptions>(
            configuration.GetSection(PrintingOptions.SectionName));
        services.AddSingleton<ILabelRenderer, PdfLabelRenderer>();
        services.AddSingleton<IRawPrinterTransport, RawPrinterTransport>();

        services.AddSingleton<ISampleTypeTemplateProvider, SampleTypeTemplateProvider>();
        services.AddSingleton<DatabaseInitializer>();

        return services;
    }

    /// <summary>
    /// Runs whenever context options are built. A provider other than Sqlite reaches the throw at
    /// that point, not at startup.
    /// </summary>
    public static void Configure(DbContextOptionsBuilder options, DatabaseSettings settings)
    {
        if (settings.Provider == DatabaseProvider.Sqlite)
        {
            options.UseSqlite(settings.ConnectionString, sqlite =>
                sqlite.MigrationsHistoryTable("__EFMigrationsHistory"));
            return;
        }
        throw new NotSupportedException($"Database provider '{settings.Provider}' is not enabled in this build.");
    }

    /// <summary>Resolves provider and connection string. An unset provider means SQLite; an unset
    /// connection string falls back to a database inside the data directory.</summary>
    public static DatabaseSettings ResolveDatabase(IConfiguration configuration, AppPaths paths)
    {
        // Parsing ignores case. A missing or unrecognised value falls back to Sqlite rather than
        // failing.
        var provider = Enum.TryParse<DatabaseProvider>(configuration["ObvaTix:Database:Provider"], true, out var parsed)
            ? parsed : DatabaseProvider.Sqlite;
        // Reads ConnectionStrings:ObvaTix. A whitespace-only value counts as unset.
        var connectionString = configuration.GetConnectionString("ObvaTix");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            // SQLite enforces foreign keys only when enabled per connection. The timeout is in
            // seconds. For a data directory of /srv/lab, the file is /srv/lab/obvatix.db.
            connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = System.IO.Path.Combine(paths.DataDirectory, "obvatix.db"),
                ForeignKeys = true,
                DefaultTimeout = 30,
            }.ToString();
        }
        return new DatabaseSettings(provider, connectionString);
    }

    /// <summary>Deletes the first-run credential file.</summary>
    private sealed class BootstrapCredentialStore(AppPaths paths) : IBootstrapCredentialStore
    {
        /// <summary>
        /// Delegates to the initializer's static method, so there is one deletion routine for the
        /// first-run file.
        /// </summary>
        public void Clear() => DatabaseInitializer.DeleteInitialPasswordFile(paths);
    }
}
