using System.Security.Cryptography;
using System.Text;
using ObvaTix.Application.Abstractions;
using ObvaTix.Domain.Users;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace ObvaTix.Infrastructure.Services;

/// <summary>Wall clock in UTC.</summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

/// <summary>System context: importers, setup and background work act without a logged-in user.</summary>
public sealed class SystemCurrentUser : ICurrentUser
{
    public bool IsAuthenticated => false;
    /// <summary>
    /// Callers must check IsAuthenticated first.
    /// </summary>
    public Guid UserId => throw new InvalidOperationException("No authenticated user in a system context.");
    public string UserName => "system";
    public UserRole Role => UserRole.User;
    public bool IsSuperAdmin => false;
    public bool MustChangePassword => false;
    public string? IpAddress => null;
}

/// <summary>
/// New hashes use the Identity password hasher; legacy MD5 records are verified through their
/// MD5 form and reported as needing an upgrade.
/// </summary>
public sealed class PasswordService : IPasswordService
{
    /// <summary>
    /// The Identity hasher does not use the user in the hash, so one placeholder serves every new
    /// hash.
    /// </summary>
    private static readonly User DummyUser = User.Create("dummy-user", UserRole.User, "x", PasswordHashFormat.Identity, true, false);
    private readonly PasswordHasher<User> _hasher;
    private readonly string _dummyHash;

    public PasswordService(IOptions<PasswordHasherOptions>? options = null)
    {
        _hasher = new PasswordHasher<User>(options);
        // A random password that no input matches; VerifyDummy does the same hashing work as a
        // real check when no user is found.
        _dummyHash = _hasher.HashPassword(DummyUser, Guid.NewGuid().ToString("N"));
    }

    public string Hash(string password) => _hasher.HashPassword(DummyUser, password);

    /// <summary>Hashes an existing MD5 hex digest so the legacy record can be stored in the new format.</summary>
    public string WrapLegacyMd5(string md5Hex) => Hash(md5Hex.Trim().ToLowerInvariant());

    public PasswordCheck Verify(User user, string password)
    {
        ArgumentNullException.ThrowIfNull(user);
        // LegacyMd5Wrapped records hold a hash of the MD5 hex, so the password is converted first.
        var subject = user.PasswordFormat == PasswordHashFormat.LegacyMd5Wrapped ? LegacyMd5Hex(password) : password;
        return _hasher.VerifyHashedPassword(user, user.PasswordHash, subject) switch
        {
            PasswordVerificationResult.Success => user.PasswordFormat == PasswordHashFormat.LegacyMd5Wrapped
                ? PasswordCheck.SuccessRehashNeeded
                : PasswordCheck.Success,
            PasswordVerificationResult.SuccessRehashNeeded => PasswordCheck.SuccessRehashNeeded,
            _ => PasswordCheck.Failed,
        };
    }

    public void VerifyDummy(string password) => _hasher.VerifyHashedPassword(DummyUser, _dummyHash, password);

    /// <summary>
    /// UTF-8 bytes, 32 lowercase hex characters.
    /// </summary>
    public static string LegacyMd5Hex(string password) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(password)));
}
