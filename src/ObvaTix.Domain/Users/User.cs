using ObvaTix.Domain.Common;

namespace ObvaTix.Domain.Users;

/// <summary>
/// A staff account: sign-in name, role, password hash and the lockout state of failed sign-ins.
/// </summary>
public sealed class User : AuditedEntity
{
    /// <summary>
    /// Parameterless constructor for materialization; the stored values are assigned afterwards.
    /// </summary>
    private User()
    {
        UserName = string.Empty;
        NormalizedUserName = string.Empty;
        PasswordHash = string.Empty;
        SecurityStamp = string.Empty;
    }

    /// <summary>Sign-in name as typed when it was set, trimmed.</summary>
    public string UserName { get; private set; }

    /// <summary>Uppercase form of <see cref="UserName"/>, the one that is unique and looked up.</summary>
    public string NormalizedUserName { get; private set; }

    public string? DisplayName { get; private set; }
    public string? Email { get; private set; }
    public string? Phone { get; private set; }
    public string? Notes { get; private set; }

    public UserRole Role { get; private set; }

    /// <summary>The built-in administrator.</summary>
    public bool IsSuperAdmin { get; private set; }

    public bool IsActive { get; private set; }

    /// <summary>Set on a temporary password; the user must replace it before working.</summary>
    public bool MustChangePassword { get; private set; }

    /// <summary>Consecutive failed sign-ins since the last success, unlock or lockout.</summary>
    public int FailedLoginCount { get; private set; }

    /// <summary>The account is locked until this time; null when it is not locked.</summary>
    public DateTime? LockoutEndUtc { get; private set; }

    public DateTime? LastLoginUtc { get; private set; }

    public DateTime? PasswordChangedUtc { get; private set; }

    public string PasswordHash { get; private set; }

    public PasswordHashFormat PasswordFormat { get; private set; }

    /// <summary>
    /// Random value renewed whenever the password changes; sessions issued with another value are
    /// no longer valid.
    /// </summary>
    public string SecurityStamp { get; private set; }

    /// <summary>The form user names are compared in: trimmed and uppercased (invariant culture).</summary>
    public static string Normalize(string userName) => userName.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the trimmed name; throws unless it has 3..64 characters, each a letter, a digit or
    /// one of '.', '_', '-', '@'.
    /// </summary>
    public static string ValidateUserName(string userName)
    {
        var name = Guard.RequiredText(userName, nameof(userName), Limits.UserNameMax);
        if (name.Length < Limits.UserNameMin
            || !name.All(c => char.IsLetterOrDigit(c) || c is '.' or '_' or '-' or '@'))
        {
            throw new DomainException("userName.invalid",
                $"User names have {Limits.UserNameMin} to {Limits.UserNameMax} characters: letters, digits, '.', '_', '-' or '@'.");
        }

        return name;
    }

    /// <summary>Creates an active account.</summary>
    public static User Create(string userName, UserRole role, string passwordHash,
        PasswordHashFormat format = PasswordHashFormat.Identity, bool mustChangePassword = true, bool isSuperAdmin = false)
    {
        var user = new User
        {
            PasswordHash = passwordHash,
            PasswordFormat = format,
            MustChangePassword = mustChangePassword,
            IsSuperAdmin = isSuperAdmin,
            IsActive = true,
            SecurityStamp = NewStamp(),
        };
        user.Rename(userName);
        user.ChangeRole(role);
        return user;
    }

    /// <summary>Whether a lockout is still running at <paramref name="now"/>.</summary>
    public bool IsLockedOut(DateTime now) => LockoutEndUtc > Guard.Utc(now);

    /// <summary>
    /// Counts a failed sign-in; the <paramref name="maxFailures"/>th in a row locks the account for
    /// <paramref name="lockout"/> from <paramref name="now"/> and starts the count again.
    /// </summary>
    public void RecordFailedLogin(DateTime now, int maxFailures, TimeSpan lockout)
    {
        FailedLoginCount++;
        if (FailedLoginCount >= maxFailures)
        {
            LockoutEndUtc = Guard.Utc(now) + lockout;
            FailedLoginCount = 0;
        }
    }

    public void RecordSuccessfulLogin(DateTime now)
    {
        Unlock();
        LastLoginUtc = Guard.Utc(now);
    }

    /// <summary>Ends any lockout and clears the failure count.</summary>
    public void Unlock()
    {
        FailedLoginCount = 0;
        LockoutEndUtc = null;
    }

    /// <summary>
    /// Stores a new hash of the same password, so neither the stamp nor the change time moves.
    /// </summary>
    public void UpgradePasswordHash(string passwordHash, PasswordHashFormat format)
    {
        PasswordHash = passwordHash;
        PasswordFormat = format;
    }

    public void RequirePasswordChange() => MustChangePassword = true;

    /// <summary>Replaces the password and renews <see cref="SecurityStamp"/>.</summary>
    public void SetPassword(string passwordHash, PasswordHashFormat format, bool mustChangePassword, DateTime at)
    {
        PasswordHash = passwordHash;
        PasswordFormat = format;
        MustChangePassword = mustChangePassword;
        PasswordChangedUtc = Guard.Utc(at);
        SecurityStamp = NewStamp();
    }

    public void Activate() => IsActive = true;

    public void Deactivate() => IsActive = false;

    /// <summary>Validates and sets the user name together with its normalized form.</summary>
    public void Rename(string userName)
    {
        UserName = ValidateUserName(userName);
        NormalizedUserName = Normalize(UserName);
    }

    public void ChangeRole(UserRole role)
    {
        if (!Enum.IsDefined(role))
        {
            throw new DomainException("role.invalid", "Unknown role.");
        }

        Role = role;
    }

    /// <summary>Blank values clear the field.</summary>
    public void UpdateProfile(string? displayName, string? email, string? phone, string? notes)
    {
        DisplayName = Guard.OptionalText(displayName, nameof(displayName), Limits.DisplayNameMax);
        Email = Guard.OptionalText(email, nameof(email), Limits.EmailMax);
        Phone = Guard.OptionalText(phone, nameof(phone), Limits.PhoneMax);
        Notes = Guard.OptionalText(notes, nameof(notes), Limits.NotesMax);
    }

    private static string NewStamp() => Guid.NewGuid().ToString("N");
}
