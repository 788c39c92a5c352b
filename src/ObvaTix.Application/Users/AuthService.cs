using System.Security.Cryptography;
using System.Text;
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ObvaTix.Application.Users;

public sealed record LoginRequest(string UserName, string Password);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
public sealed record RecoverAdminPasswordRequest(string RecoveryCode, string NewPassword);

public sealed class AuthService
{
    private readonly IObvaTixDbContext _db;
    private readonly IPasswordService _passwords;
    private readonly IClock _clock;
    private readonly ICurrentUser _currentUser;
    private readonly IAuditLog _audit;
    private readonly IBootstrapCredentialStore _bootstrapCredentials;
    private readonly ILogger<AuthService> _logger;
    private readonly SecurityOptions _security;

    public AuthService(
        IObvaTixDbContext db, IPasswordService passwords, IClock clock,
        ICurrentUser currentUser, IAuditLog audit, IBootstrapCredentialStore bootstrapCredentials,
        IOptions<SecurityOptions> securityOptions, ILogger<AuthService> logger)
    {
        _db = db;
        _passwords = passwords;
        _clock = clock;
        _currentUser = currentUser;
        _audit = audit;
        _bootstrapCredentials = bootstrapCredentials;
        _logger = logger;
        _security = securityOptions.Value;
    }

    /// <summary>
    /// Valida credenciales. No lanza ante credenciales incorrectas: devuelve un error de no autorizado, el mismo
    /// para usuario desconocido y para contraseña equivocada (CWE-204).
    /// </summary>
    public async Task<Result<AuthenticatedUser>> LoginAsync(LoginRequest request, CancellationToken ct)
    {
        // Errores de validación de entrada van por el mismo canal que las credenciales incorrectas, para no
        // revelar qué entradas se ignoran ni el límite de longitud (CWE-284). Sigue siendo 401, no 422.
        var invalid = Error.Unauthorized("auth.invalid_credentials", "Usuario o contraseña incorrectos.");

        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password)
            || request.Password.Length > Limits.PasswordMax)
        {
            return invalid;
        }

        var normalized = User.Normalize(request.UserName);
        var user = await _db.Users.FirstOrDefaultAsync(u => u.NormalizedUserName == normalized, ct);
        var now = _clock.UtcNow;

        if (user is null)
        {
            // Runs a hash of the same cost as a real check, so an unknown user name takes about as
            // long as a wrong password.
            _passwords.VerifyDummy(request.Password);          // mismo coste que con un usuario real.
            await _audit.RecordNowAsync(
                "auth.login_failed", nameof(User), null, detail: "Unknown user name.",
                metadata: new { Account = Clip(request.UserName) }, success: false, targetLabel: Clip(request.UserName), ct: ct);
            return invalid;
        }

        // With lockout disabled (LockoutMinutes 0) a stored lockout end is ignored, so a
        // previously locked account can sign in again.
        if (!user.IsActive || (_security.LockoutMinutes > 0 && user.IsLockedOut(now)))
        {
            _passwords.VerifyDummy(request.Password);
            // A disabled account is reported as disabled even when it is also locked, because
            // IsActive is tested first.
            var reason = user.IsActive ? "Account locked." : "Account disabled.";
            await _audit.RecordNowAsync("auth.login_failed", nameof(User), user.Id, detail: reason,
                success: false, targetLabel: user.UserName, ct: ct);
            return invalid;
        }

        var check = _passwords.Verify(user, request.Password);
        if (check == PasswordCheck.Failed)
        {
            // El bloqueo es configurable (SecurityOptions.LockoutMinutes). Desactivado (0), solo se reinicia
            // el contador, y el intento erróneo queda en el registro de auditoría. El hash sigue siendo lento
            // a propósito (CWE-307).
            if (_security.LockoutMinutes > 0)
            {
                // For example, with MaxFailedLogins 5 and LockoutMinutes 15, the fifth consecutive
                // failure locks the account for 15 minutes from now.
                user.RecordFailedLogin(now, _security.MaxFailedLogins, TimeSpan.FromMinutes(_security.LockoutMinutes));
            }
            else
            {
                user.Unlock();
            }
            // Saved before auditing so the failure count or lockout persists even if the audit
            // write fails.
            await _db.SaveChangesAsync(ct);

            // Read after RecordFailedLogin so this attempt's own lockout is reported as
            // auth.locked_out.
            var locked = user.IsLockedOut(now);
            await _audit.RecordNowAsync(locked ? "auth.locked_out" : "auth.login_failed", nameof(User), user.Id,
                detail: locked ? "Too many failed attempts; account temporarily locked." : "Wrong password.",
                success: false, targetLabel: user.UserName, ct: ct);
            return invalid;
        }

        if (check == PasswordCheck.SuccessRehashNeeded)
        {
            // Captured before the upgrade, which replaces the stored format with Identity.
            var wasLegacy = user.PasswordFormat == PasswordHashFormat.LegacyMd5Wrapped;
            user.UpgradePasswordHash(_passwords.Hash(request.Password), PasswordHashFormat.Identity);
            if (wasLegacy)
            {
                // Las credenciales heredadas no caducaban: una cuenta migrada puede seguir con la contraseña
                // inicial predecible, así que se exige cambiarla.
                user.RequirePasswordChange();
                _logger.LogInformation("Upgraded legacy password hash for user {UserId}", user.Id);
            }
        }

        // Checked on every successful sign-in, not only after migration, so tightened policy
        // options force existing weak passwords to be changed.
        if (string.Equals(request.Password, user.UserName, StringComparison.OrdinalIgnoreCase)
            || PasswordPolicy.Validate(request.Password, null, _security) is not null)
        {
            user.RequirePasswordChange();
        }

        // Records the success after any hash upgrade or change requirement so one SaveChangesAsync
        // persists them together with the audit entry.
        user.RecordSuccessfulLogin(now);
        _audit.Record("auth.login", nameof(User), user.Id, "Signed in.", null, true);
        await _db.SaveChangesAsync(ct);

        // MustChangePassword is returned so the caller can restrict the session until the password
        // is replaced.
        return new AuthenticatedUser(user.Id, user.UserName, user.SecurityStamp, user.MustChangePassword);
    }

    public async Task<Result<AuthenticatedUser>> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct)
    {
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == _currentUser.UserId, ct);
        if (user is null)
        {
            return Error.NotFound("user", _currentUser.UserId);
        }

        // A null current password is verified as empty, which fails, rather than throwing.
        if (_passwords.Verify(user, request.CurrentPassword ?? string.Empty) == PasswordCheck.Failed)
        {
            await _audit.RecordNowAsync("auth.password_change_failed", nameof(User), user.Id, detail: "Current password is incorrect.",
                success: false, ct: ct);
            return Error.Validation("password.current_incorrect", "The current password is incorrect.");
        }

        // Ordinal comparison: a new password differing only in case is accepted.
        if (request.NewPassword == request.CurrentPassword)
        {
            return Error.Validation("password.unchanged", "The new password must be different from the current one.");
        }

        var policyError = PasswordPolicy.Validate(request.NewPassword, user.UserName, _security);
        if (policyError is not null)
        {
            return policyError;
        }

        // The returned SecurityStamp is read after SetPassword, so the caller gets the value
        // stored with the new password.
        user.SetPassword(_passwords.Hash(request.NewPassword), PasswordHashFormat.Identity, mustChangePassword: false, at: _clock.UtcNow);
        _audit.Record("auth.password_changed", nameof(User), user.Id, "Password changed by its owner.", null, true);
        await _db.SaveChangesAsync(ct);

        // La credencial inicial deja de servir: si era la del administrador integrado, el fichero no debe
        // seguir presente como medio de recuperación indefinido (CWE-312).
        if (user.IsSuperAdmin)
        {
            // Runs only after the save succeeds, so a failed save leaves the initial credential
            // file in place.
            _bootstrapCredentials.Clear();
        }

        return new AuthenticatedUser(user.Id, user.UserName, user.SecurityStamp, user.MustChangePassword);
    }

    /// <summary>
    /// Restablece la contraseña del administrador integrado mediante el código de recuperación privado,
    /// reactiva la cuenta y elimina la credencial inicial.
    /// </summary>
    public async Task<Result> RecoverAdminPasswordAsync(RecoverAdminPasswordRequest request, CancellationToken ct)
    {
        // The 2048-character cap bounds the bytes hashed per request before any comparison.
        if (string.IsNullOrEmpty(request.RecoveryCode) || request.RecoveryCode.Length > 2048
            || !RecoveryCodeMatches(request.RecoveryCode, _security.RecoveryCodeHash))
        {
            await _audit.RecordNowAsync("auth.recovery_failed", nameof(User), null,
                detail: "Invalid recovery code.", metadata: null, success: false, ct: ct);
            return Error.Unauthorized("auth.invalid_recovery_code", "El código de recuperación es incorrecto.");
        }

        // Assumes a single built-in administrator; the first match is the one reset.
        var admin = await _db.Users.FirstOrDefaultAsync(u => u.IsSuperAdmin, ct);
        if (admin is null)
        {
            return Error.NotFound("administrator", null);
        }

        var policyError = PasswordPolicy.Validate(request.NewPassword, admin.UserName, _security);
        if (policyError is not null)
        {
            return policyError;
        }

        // Recovery also re-enables the account, so a disabled administrator becomes usable again.
        admin.Activate();
        admin.SetPassword(_passwords.Hash(request.NewPassword), PasswordHashFormat.Identity,
            mustChangePassword: false, at: _clock.UtcNow);
        _audit.Record("auth.password_recovered", nameof(User), admin.Id, "Built-in administrator password recovered with the private code.", null, true);
        await _db.SaveChangesAsync(ct);

        // Cleared only after the new password is saved, so a failed save keeps the old recovery
        // path.
        _bootstrapCredentials.Clear();
        return Result.Success();
    }

    public async Task<Result<MeDto>> GetMeAsync(CancellationToken ct)
    {
        // No tracking: the profile is read-only and nothing on the user is saved here.
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == _currentUser.UserId, ct);
        if (user is null)
        {
            return Error.NotFound("user", _currentUser.UserId);
        }

        var preference = await PreferenceService.GetOrCreateAsync(_db, user.Id, ct);
        return new MeDto(user.Id, user.UserName, user.DisplayName, user.Role, user.IsSuperAdmin, user.MustChangePassword,
            Permissions.For(user.Role, user.IsSuperAdmin), PreferenceService.ToDto(preference));
    }

    /// <summary>
    /// Caps user-supplied names at 64 characters before they reach the audit log.
    /// </summary>
    private static string Clip(string value) => value.Length <= 64 ? value : value[..64];

    /// <summary>
    /// Compara el código presentado con el registrado en <see cref="SecurityOptions.RecoveryCodeHash"/>.
    /// Ambos son hash SHA-256 en hexadecimal de longitud fija, así que la comparación no depende de la entrada
    /// y no filtra su longitud (CWE-208). Un registro mal formado no coincide jamás.
    /// </summary>
    private static bool RecoveryCodeMatches(string code, string configuredHash)
    {
        // A SHA-256 digest in hex is exactly 64 characters; any other length means a malformed or
        // empty setting, so recovery is refused rather than compared.
        if (configuredHash.Length != 64)
        {
            return false;
        }

        try
        {
            var presented = SHA256.HashData(Encoding.UTF8.GetBytes(code));
            var registered = Convert.FromHexString(configuredHash);
            // Both arrays are 32 bytes once the hex parses, so the length check only guards
            // against a mismatch before FixedTimeEquals, whose running time depends on length
            // rather than content.
            return registered.Length == presented.Length
                && CryptographicOperations.FixedTimeEquals(presented, registered);
        }
        catch (FormatException)
        {
            // Convert.FromHexString throws on non-hex characters; a bad configured value is
            // treated as "no match" instead of surfacing as an error.
            return false;
        }
    }
}
