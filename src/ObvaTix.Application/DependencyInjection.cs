/*
 * Binds four option classes to their sections under the ObvaTix configuration key, then registers
 * the application services with a scoped lifetime, so each DI scope gets one instance of each
 * service. Callers invoke the extension once at startup and can chain further registrations on the
 * returned collection.
 */
using ObvaTix.Application.Audit;
using ObvaTix.Application.Common;
using ObvaTix.Application.DataExchange;
using ObvaTix.Application.Maintenance;
using ObvaTix.Application.Printing;
using ObvaTix.Application.Reports;
using ObvaTix.Application.Samples;
using ObvaTix.Application.Storage;
using ObvaTix.Application.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ObvaTix.Application;

/// <summary>Registers the application layer's services and options.</summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers application services with a scoped lifetime and binds their options.
    /// </summary>
    public static IServiceCollection AddObvaTixApplication(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Configure binds when the options are first resolved. A missing section leaves every
        // property at its default value instead of failing.
        services.Configure<SecurityOptions>(configuration.GetSection("ObvaTix:Security"));
        services.Configure<SampleOptions>(configuration.GetSection("ObvaTix:Samples"));
        services.Configure<ImportOptions>(configuration.GetSection("ObvaTix:Import"));
        services.Configure<ReportOptions>(configuration.GetSection("ObvaTix:Reports"));

        // The container ignores registration order here. A service that depends on another gets it
        // through its constructor when it is first requested.
        services.AddScoped<LocationResolver>();

        services.AddScoped<AuthService>();
        services.AddScoped<UserService>();
        services.AddScoped<PreferenceService>();

        services.AddScoped<FreezerService>();
        services.AddScoped<BoxTypeService>();
        services.AddScoped<BoxService>();

        services.AddScoped<SampleTypeService>();
        services.AddScoped<SampleService>();
        services.AddScoped<StudyService>();

        services.AddScoped<ImportService>();
        services.AddScoped<ExportService>();
        services.AddScoped<ReportService>();
        services.AddScoped<AuditQueryService>();
        services.AddScoped<PrintingService>();
        services.AddScoped<MaintenanceService>();

        return services;
    }
}
