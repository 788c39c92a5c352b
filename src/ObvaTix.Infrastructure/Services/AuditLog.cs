/*
 * Builds audit events from the current user and the clock and stores them in one of two ways.
 * Record only stages the event on the scoped context shared with the caller, so it is written when
 * that caller saves and lost if it never does. RecordNowAsync writes through a new scope's context
 * and saves at once, so the event persists even when the caller's own work is never saved.
 */
using System.Text.Json;
using ObvaTix.Application.Abstractions;
using ObvaTix.Domain.Audit;
using ObvaTix.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace ObvaTix.Infrastructure.Services;

/// <summary>Appends audit events; stages them on the ambient context so they join its transaction.</summary>
public sealed class AuditLog(
    ObvaTixDbContext db,
    ICurrentUser currentUser,
    IClock clock,
    IServiceScopeFactory scopeFactory) : IAuditLog
{
    /// <summary>
    /// Web defaults give camelCase names, so metadata new { Count = 2 } is stored as {"count":2}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Nothing is saved here; the caller's SaveChanges writes the event. Success defaults to true,
    /// while RecordNowAsync defaults to false.
    /// </summary>
    public void Record(string action, string entityType, object? entityId, string detail, object? metadata = null, bool success = true)
        => db.AuditEvents.Add(Create(action, entityType, entityId, detail, metadata, success, null));

    /// <summary>See <see cref="IAuditLog.RecordNowAsync"/>: its own scoped context, saved at once.</summary>
    public async Task RecordNowAsync(string action, string entityType, object? entityId, string detail,
        object? metadata = null, bool success = false, string? targetLabel = null, CancellationToken ct = default)
    {
        // Built before the new scope exists, so the user, IP and time come from this instance's
        // scope, not the fresh one.
        var auditEvent = Create(action, entityType, entityId, detail, metadata, success, targetLabel);
        await using var scope = scopeFactory.CreateAsyncScope();
        var freshContext = scope.ServiceProvider.GetRequiredService<ObvaTixDbContext>();
        freshContext.AuditEvents.Add(auditEvent);
        await freshContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A non-null targetLabel passed by RecordNowAsync arrives here as userNameOverride and
    /// replaces the stored user name.
    /// </summary>
    private AuditEvent Create(string action, string entityType, object? entityId, string summary,
        object? details, bool succeeded, string? userNameOverride)
    {
        // UserId is read only when authenticated, because SystemCurrentUser throws on UserId.
        // Unauthenticated events get a null id and "(anonymous)".
        var isAuthenticated = currentUser.IsAuthenticated;
        return new AuditEvent(
            clock.UtcNow,
            isAuthenticated ? currentUser.UserId : null,
            userNameOverride ?? (isAuthenticated ? currentUser.UserName : "(anonymous)"),
            action,
            entityType,
            entityId?.ToString(),
            summary,
            details is null ? null : JsonSerializer.Serialize(details, JsonOptions),
            currentUser.IpAddress,
            succeeded);
    }
}
