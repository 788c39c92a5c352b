using ObvaTix.Application.Common;
using ObvaTix.Application.Abstractions;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;

namespace ObvaTix.Application.Users;

/// <summary>
/// Always acts for the current user; no method takes a user id from the caller.
/// </summary>
public sealed class PreferenceService
{
    private readonly IObvaTixDbContext _db;
    private readonly ICurrentUser _currentUser;

    public PreferenceService(IObvaTixDbContext db, ICurrentUser currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>Returns the caller's preferences, creating defaults on first read.</summary>
    public async Task<PreferenceDto> GetAsync(CancellationToken ct)
        => ToDto(await GetOrCreateAsync(_db, _currentUser.UserId, ct));

    public async Task<Result<PreferenceDto>> UpdateAsync(
        UpdatePreferencesRequest request, CancellationToken ct)
    {
        var pref = await GetOrCreateAsync(_db, _currentUser.UserId, ct);

        // Optimistic concurrency via ExpectVersion.
        if (request.Version is { } version)
            _db.ExpectVersion(pref, version);

        // A single call replaces all five settings, so callers send every field, not just the one
        // that changed.
        pref.Update(request.Language, request.DateFormat, request.LoginLanding,
            request.PageSize, request.FreezerSort);
        await _db.SaveChangesAsync(ct);
        return ToDto(pref);
    }

    public async Task<Result<PreferenceDto>> RememberLocationAsync(
        RememberLocationRequest request, CancellationToken ct)
    {
        var pref = await GetOrCreateAsync(_db, _currentUser.UserId, ct);

        // Only remember locations that exist — never strand a user on a dead page.
        if (request.FreezerId is { } freezerId
            && !await _db.Freezers.AnyAsync(x => x.Id == freezerId, ct))
            return Error.NotFound("freezer", freezerId);

        // Checked separately from the freezer, so a box id is validated even when no freezer id is
        // sent.
        if (request.BoxId is { } boxId
            && !await _db.Boxes.AnyAsync(x => x.Id == boxId, ct))
            return Error.NotFound("box", boxId);

        pref.RememberLocation(request.FreezerId, request.BoxId);
        await _db.SaveChangesAsync(ct);
        return ToDto(pref);
    }

    // ---- Shared plumbing -------------------------------------------------

    /// <summary>
    /// Preferences are materialized on first touch rather than inserted at every
    /// user-creation site — a missing row is the same as the defaults anyway.
    /// </summary>
    internal static async Task<UserPreference> GetOrCreateAsync(
        IObvaTixDbContext db, Guid userId, CancellationToken ct)
    {
        var pref = await db.UserPreferences
            .FirstOrDefaultAsync(p => p.UserId == userId, ct);
        if (pref is null)
        {
            pref = new UserPreference(userId);
            db.UserPreferences.Add(pref);
            // Saved at once so the row exists even on a plain read; GetAsync never calls
            // SaveChangesAsync itself.
            await db.SaveChangesAsync(ct);
        }
        return pref;
    }

    internal static PreferenceDto ToDto(UserPreference p) => new(
        p.Language, p.DateFormat, p.LoginLanding, p.PageSize, p.FreezerSort,
        p.LastFreezerId, p.LastBoxId, p.Version);
}
