/*
 * Maps the maintenance routes under /api/maintenance, all of which require Admin. Listing,
 * creating and downloading backups, the integrity check and system information need only that.
 * Deleting and uploading backups, restore and reset sit in a nested group that also needs
 * SuperAdmin. Most of these routes run under the Heavy limiter.
 */
using Microsoft.AspNetCore.Mvc;
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Maintenance;
using ObvaTix.Infrastructure.Persistence;

namespace ObvaTix.Api.Endpoints;

/// <summary>Backups, restore, inventory reset, integrity check and system information.</summary>
public static class MaintenanceEndpoints
{
    /// <summary>Largest backup file accepted for upload.</summary>
    private const long MaxBackupBytes = 1L << 30;

    public static void MapMaintenanceEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/maintenance").RequireAuthorization(Policies.Admin);
        g.MapGet("/backups", async (MaintenanceService s, CancellationToken ct) => (await s.ListBackupsAsync(ct)).ToHttp());
        g.MapPost("/backups", async (MaintenanceService s, CancellationToken ct) =>
            (await s.CreateBackupAsync(ct)).ToHttp()).RequireRateLimiting(RateLimits.Heavy);
        // Download uses the Result<Stream> overload, so a success is sent as
        // application/octet-stream under the requested file name.
        g.MapGet("/backups/{fileName}", async (string fileName, MaintenanceService s, CancellationToken ct) =>
            (await s.DownloadAsync(fileName, ct)).ToHttp(fileName)).RequireRateLimiting(RateLimits.Heavy);
        g.MapGet("/integrity", async (MaintenanceService s, CancellationToken ct) =>
            (await s.CheckIntegrityAsync(ct)).ToHttp()).RequireRateLimiting(RateLimits.Heavy);
        // System info combines the host environment name and the configured database provider with
        // what the service gathers.
        g.MapGet("/system", async (MaintenanceService s, IHostEnvironment env, DatabaseSettings db, CancellationToken ct) =>
            (await s.SystemInfoAsync(env.EnvironmentName, db.Provider.ToString(), ct)).ToHttp());

        // The empty prefix keeps the same paths. Endpoints here need both Admin from the parent
        // group and SuperAdmin.
        var sa = g.MapGroup("").RequireAuthorization(Policies.SuperAdmin);
        sa.MapDelete("/backups/{fileName}", async (string fileName, MaintenanceService s, CancellationToken ct) =>
            (await s.DeleteBackupAsync(fileName, ct)).ToHttp());
        sa.MapPost("/backups/upload", async (IFormFile file, MaintenanceService s, CancellationToken ct) =>
        {
            await using var content = file.OpenReadStream();
            // The cap of 1L << 30 = 1,073,741,824 bytes is applied three times: as the request
            // size limit, as the multipart body length limit, and again by the service using the
            // reported file length.
            return (await s.UploadAsync(content, file.Length, MaxBackupBytes, ct)).ToHttp();
        }).DisableAntiforgery().WithMetadata(new RequestSizeLimitAttribute(MaxBackupBytes))
            .WithFormOptions(multipartBodyLengthLimit: MaxBackupBytes).RequireRateLimiting(RateLimits.Heavy);
        sa.MapPost("/restore", async (RestoreRequest request, MaintenanceService s, CancellationToken ct) =>
            (await s.RestoreAsync(request, ct)).ToHttp()).RequireRateLimiting(RateLimits.Heavy);
        sa.MapPost("/reset", async (ResetRequest request, MaintenanceService s, CancellationToken ct) =>
            (await s.ResetInventoryAsync(request, ct)).ToHttp()).RequireRateLimiting(RateLimits.Heavy);
    }
}
