/*
 * Handles administration of user accounts against the application database context: paged listing,
 * lookup, detail, creation, editing, password reset, activation, unlocking and deletion with
 * transfer of what the user owns. Each method except LookupAsync, ToDto, Roles and
 * TransferInternalAsync first requires the current user to be an admin. Mutating methods load a
 * tracked user through LoadManageableAsync, which also keeps non-super-admins away from the
 * built-in administrator. Each change records an audit entry and then calls SaveChangesAsync.
 * Deletion wraps the transfer, bulk updates and removal in one transaction.
 */
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace ObvaTix.Application.Users;

public sealed class UserService
{
    private readonly IObvaTixDbContext _db;
    private readonly IPasswordService _passwords;
    private readonly IClock _clock;
    private readonly ICurrentUser _currentUser;
    private readonly IAuditLog _audit;
    /// <summary>
    /// Options are read once through Value when the service is constructed, so later option changes
    /// are not seen by this instance.
    /// </summary>
    private readonly SecurityOptions _security;

    public UserService(IObvaTixDbContext db, IPasswordService passwords, IClock clock,
        ICurrentUser currentUser, IAuditLog audit, IOptions<SecurityOptions> securityOptions)
    {
        _db = db;
        _passwords = passwords;
        _clock = clock;
        _currentUser = currentUser;
        _audit = audit;
        _security = securityOptions.Value;
    }
    
    #region queries
    /// <summary>
    /// Filters combine with AND. Search matches user name, display name or email
    /// case-insensitively. The total is counted before paging, so it reflects every match and not
    /// only the returned page.
    /// </summary>
    public async Task<Result<PagedResult<UserDto>>> ListAsync(UserQuery query, PageRequest page, CancellationToken ct)
    {
        if (Access.RequireAdmin(_currentUser) is { } denied) return denied;

        var q = _db.Users.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // Both the search term and the columns are lowercased, so "ADM" and "adm" match
            // "Admin" alike. Null display names and emails are skipped explicitly instead of being
            // compared.
            var s = query.Search.Trim().ToLower();
            q = q.Where(u => u.UserName.ToLower().Contains(s)
                             || (u.DisplayName != null && u.DisplayName.ToLower().Contains(s))
                             || (u.Email != null && u.Email.ToLower().Contains(s)));
        }
        if (query.Role is { } role) q = q.Where(u => u.Role == role);
        if (query.IsActive is { } active) q = q.Where(u => u.IsActive == active);

        // The count runs on the filtered query before ordering, Skip and Take are applied.
        var total = await q.CountAsync(ct);
        var users = await q.OrderBy(u => u.UserName)
            .Skip(page.Skip)
            .Take(page.SafePageSize)
            .ToListAsync(ct);
        // The clock is read once so that every DTO on the page judges its lockout against the same
        // instant.
        var now = _clock.UtcNow;
        return new PagedResult<UserDto>(users.Select(u => ToDto(u, now)).ToList(), page.SafePage, page.SafePageSize, total);
    }
    
    /// <summary>
    /// Runs without an admin check and returns active users only, ordered by name and projected to
    /// a small lookup record.
    /// </summary>
    public async Task<IReadOnlyList<UserLookupDto>> LookupAsync(CancellationToken ct)
        => await _db.Users.AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.UserName)
            .Select(u => new UserLookupDto(u.Id, u.UserName, u.DisplayName, u.Role))
            .ToListAsync(ct);
            
    public async Task<Result<UserDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        if (Access.RequireAdmin(_currentUser) is { } denied) return denied;

        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return Error.NotFound("user", id);

        // Owned samples with a DeletedUtc value are excluded from the count, while placements are
        // counted regardless.
        var owned = await _db.Samples.CountAsync(s => s.OwnerId == id && s.DeletedUtc == null, ct);
        var placed = await _db.SamplePlacements.CountAsync(p => p.PlacedById == id, ct);
        return new UserDetailDto(ToDto(user, _clock.UtcNow), owned, placed);
    }
    #endregion
    
    /// <summary>
    /// Checks run in order: admin rights, a defined role, user name validation, the password policy
    /// against that name, then uniqueness of the normalized name. The first failure is returned and
    /// nothing is saved.
    /// </summary>
    public async Task<Result<UserDto>> CreateAsync(CreateUserRequest request, CancellationToken ct)
    {
        if (Access.RequireAdmin(_currentUser) is { } denied) return denied;

        if (!Enum.IsDefined(request.Role))
            return Error.Validation("role.invalid", "Unknown role.");

        var userName = User.ValidateUserName(request.UserName);

        if (PasswordPolicy.Validate(request.Password, userName, _security) is { } policyError)
            return policyError;

        var normalized = User.Normalize(userName);
        if (await _db.Users.AnyAsync(u => u.NormalizedUserName == normalized, ct))
            return Error.Conflict("user.duplicate", $"A user named '{userName}' already exists.");

        // Only the password hash is stored. The profile fields are applied right after creation.
        var user = User.Create(userName, request.Role, _passwords.Hash(request.Password), mustChangePassword: request.MustChangePassword);
        user.UpdateProfile(request.DisplayName, request.Email, request.Phone, request.Notes);

        _db.Users.Add(user);
        // A preferences row is added together with the user, so every user created here has one.
        _db.UserPreferences.Add(new UserPreference(user.Id));
        _audit.Record("user.created", "User", user.Id, $"User '{user.UserName}' created with role {user.Role}.");
        await _db.SaveChangesAsync(ct);
        return ToDto(user, _clock.UtcNow);
    }

    public async Task<Result<UserDto>> UpdateAsync(Guid id, UpdateUserRequest request, CancellationToken ct)
    {
        // The user comes back tracked, so the changes below are persisted by SaveChangesAsync.
        var (user, error) = await LoadManageableAsync(id, ct);
        if (error is not null) return error;

        // A version is optional; when supplied it is passed to ExpectVersion before any change is
        // made.
        if (request.Version is { } version) _db.ExpectVersion(user!, version);

        // The self-check compares roles, so an admin may still edit their own name and profile as
        // long as the role stays the same.
        if (user!.Id == _currentUser.UserId && request.Role != user.Role)
            return Error.Validation("user.own_role", "You cannot change your own role.");

        var newName = User.ValidateUserName(request.UserName);
        var normalized = User.Normalize(newName);
        // The duplicate query is skipped when the normalized name is unchanged, so a case-only
        // rename such as "bob" to "Bob" never conflicts with the user itself.
        if (normalized != user.NormalizedUserName &&
            await _db.Users.AnyAsync(u => u.NormalizedUserName == normalized && u.Id != id, ct))
        {
            return Error.Conflict("user.duplicate", $"A user named '{newName}' already exists.");
        }

        // Snapshots are taken before and after the mutations so the audit entry carries both
        // states.
        var before = new { user.UserName, user.Role, user.DisplayName, user.Email };

        user.Rename(newName);
        user.ChangeRole(request.Role);
        user.UpdateProfile(request.DisplayName, request.Email, request.Phone, request.Notes);

        var after = new { user.UserName, user.Role, user.DisplayName, user.Email };
        _audit.Record("user.updated", "User", user.Id, $"User '{user.UserName}' updated.", new { before, after });

        await _db.SaveChangesAsync(ct);
        return ToDto(user, _clock.UtcNow);
    }
    
    public async Task<Result<UserDto>> ResetPasswordAsync(Guid id, ResetPasswordRequest request, CancellationToken ct)
    {
        var (user, error) = await LoadManageableAsync(id, ct);
        if (error is not null) return error;

        if (PasswordPolicy.Validate(request.NewPassword, user!.UserName, _security) is { } policyError)
            return policyError;

        // The new hash is tagged with PasswordHashFormat.Identity and the change time is stamped
        // from the clock.
        user.SetPassword(_passwords.Hash(request.NewPassword), PasswordHashFormat.Identity, mustChangePassword: request.MustChangePassword, at: _clock.UtcNow);

        // Never the password itself - only the fact of the reset.
        _audit.Record("user.password_reset", "User", user.Id, $"Password of '{user.UserName}' reset by an administrator.");
        await _db.SaveChangesAsync(ct);
        return ToDto(user, _clock.UtcNow);
    }

    public async Task<Result<UserDto>> SetActiveAsync(Guid id, bool active, CancellationToken ct)
    {
        var (user, error) = await LoadManageableAsync(id, ct);
        if (error is not null) return error;

        // Only deactivation of the own account is blocked; activating oneself passes this check.
        if (!active && user!.Id == _currentUser.UserId)
            return Error.Validation("user.self_deactivate", "You cannot deactivate your own account.");

        if (active) user!.Activate();
        else user!.Deactivate();

        _audit.Record(active ? "user.activated" : "user.deactivated", "User", user.Id,
            $"User '{user.UserName}' {(active ? "activated" : "deactivated")}.");
        await _db.SaveChangesAsync(ct);
        return ToDto(user, _clock.UtcNow);
    }
    
    public async Task<Result<UserDto>> UnlockAsync(Guid id, CancellationToken ct)
    {
        var (user, error) = await LoadManageableAsync(id, ct);
        if (error is not null) return error;

        user!.Unlock();
        _audit.Record("user.unlocked", "User", user.Id, $"User '{user.UserName}' unlocked.");
        await _db.SaveChangesAsync(ct);
        return ToDto(user, _clock.UtcNow);
    }
    
    /// <summary>
    /// Rejects deleting the built-in administrator, deleting oneself, or a confirmation that does
    /// not equal the user name after trimming. The comparison is ordinal, so case must match
    /// exactly.
    /// </summary>
    public async Task<Result<TransferResultDto>> DeleteAsync(Guid id, DeleteUserRequest request, CancellationToken ct)
    {
        var (user, error) = await LoadManageableAsync(id, ct);
        if (error is not null) return error;

        if (user!.IsSuperAdmin)
            return Error.Validation("user.super_admin_delete", "The built-in administrator cannot be deleted.");
        if (user.Id == _currentUser.UserId)
            return Error.Validation("user.self_delete", "You cannot delete your own account.");

        if (!string.Equals(request.Confirmation?.Trim(), user.UserName, StringComparison.Ordinal))
            return Error.Validation("confirmation.mismatch", "Type the user name exactly to confirm the deletion.");

        // Without an explicit target, the first super admin receives the data. If none exists, the
        // default Guid.Empty is produced and rejected below.
        var targetId = request.TransferToUserId
                       ?? await _db.Users.Where(u => u.IsSuperAdmin).Select(u => u.Id).FirstOrDefaultAsync(ct);
        // The target must differ from the deleted user and must exist. A target equal to the id
        // would leave the samples with the user being removed.
        if (targetId == Guid.Empty || targetId == id ||
            !await _db.Users.AnyAsync(u => u.Id == targetId, ct))
        {
            return Error.Validation("transfer.target_invalid", "Choose another existing user to receive the samples.");
        }

        // The transfer and the removal belong together - the user is not
        // deleted while their samples still belong to them.
        var tx = await _db.BeginTransactionAsync(ct);
        try
        {
            // Ownership of samples and placements moves to the target through bulk updates that
            // run immediately inside the open transaction.
            var result = await TransferInternalAsync(id, targetId, includePlacements: true, ct);

            // Favorites and preferences are removed outright. Field-value editors and import jobs
            // are reassigned to the target, while movements keep their rows but lose the user
            // reference.
            await _db.Favorites.Where(f => f.UserId == id).ExecuteDeleteAsync(ct);
            await _db.UserPreferences.Where(p => p.UserId == id).ExecuteDeleteAsync(ct);
            await _db.SampleFieldValues.Where(v => v.UpdatedById == id)
                .ExecuteUpdateAsync(s => s.SetProperty(v => v.UpdatedById, targetId), ct);
            await _db.SampleMovements.Where(m => m.UserId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.UserId, (Guid?)null), ct);
            await _db.ImportJobs.Where(j => j.OwnerId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(j => j.OwnerId, targetId), ct);

            // The removal is only tracked here and reaches the database with SaveChangesAsync,
            // after every dependent row has been handled.
            _db.Users.Remove(user);

            _audit.Record("user.deleted", "User", id,
                $"User '{user.UserName}' deleted; {result.SamplesTransferred} sample(s) transferred.",
                new { transferredTo = targetId });

            await _db.SaveChangesAsync(ct);
            // If any step throws before this commit, the finally block disposes the transaction
            // without committing it.
            await tx.CommitAsync(ct);
            return result;
        }
        finally { await tx.DisposeAsync(); }
    }
    
    /// <summary>
    /// Performs no access check of its own, and its bulk updates need no SaveChangesAsync. The
    /// counts are the affected row numbers, for example 12 samples and 0 placements when
    /// includePlacements is false.
    /// </summary>
    internal async Task<TransferResultDto> TransferInternalAsync(Guid fromUserId, Guid toUserId, bool includePlacements, CancellationToken ct)
    {
        var samples = await _db.Samples.Where(s => s.OwnerId == fromUserId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.OwnerId, toUserId), ct);

        var placements = includePlacements
            ? await _db.SamplePlacements.Where(p => p.PlacedById == fromUserId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.PlacedById, toUserId), ct)
            : 0;

        return new TransferResultDto(samples, placements);
    }
    /// <summary>
    /// Returns either a tracked user with a null error or a null user with the error, so callers
    /// test the error first and then use the user with the null-forgiving operator.
    /// </summary>
    private async Task<(User?, Error?)> LoadManageableAsync(Guid id, CancellationToken ct)
    {
        if (Access.RequireAdmin(_currentUser) is { } denied) return (null, denied);

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == id, ct);
        if (user is null) return (null, Error.NotFound("user", id));

        // The built-in administrator is touched only by itself.
        if (user.IsSuperAdmin && !_currentUser.IsSuperAdmin)
            return (null, Error.Forbidden("Only the built-in administrator can modify its own account."));

        return (user, null);
    }
    
    /// <summary>
    /// Lockout is evaluated against the time passed in, not against the time of the call.
    /// </summary>
    public static UserDto ToDto(User u, DateTime now)
        => new(u.Id, u.UserName, u.DisplayName, u.Email, u.Phone, u.Notes,
               u.Role, u.IsSuperAdmin, u.IsActive, u.MustChangePassword,
               u.IsLockedOut(now), u.LockoutEndUtc, u.LastLoginUtc, u.PasswordChangedUtc,
               u.CreatedUtc, u.Version);

    /// <summary>
    /// Built once for the type. Each role pairs a label and description with the permissions that
    /// Permissions.For returns for it.
    /// </summary>
    public static IReadOnlyList<RoleDto> Roles { get; } =
    [
        new RoleDto(UserRole.Guest, "Guest", "Read-only access: browse, search and view reports.", Permissions.For(UserRole.Guest)),
        new RoleDto(UserRole.User, "User", "Adds samples, edits and moves own samples, manages sample types.", Permissions.For(UserRole.User)),
        new RoleDto(UserRole.Admin, "Admin", "Full access: storage, users, import, relocation, audit and backups.", Permissions.For(UserRole.Admin))
    ];
}
