/*
 * Unit tests of User account rules, using a fixed clock and a 15-minute lockout. They cover failed
 * logins counted toward a threshold, lockout expiry, and the count being cleared by a successful
 * login or Unlock. They also check that a password change renews the security stamp while a hash
 * upgrade does not, and cover user name validation and normalisation.
 */
using ObvaTix.Domain.Common;
using ObvaTix.Domain.Users;

namespace ObvaTix.Tests.Domain;

public class UserTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);

    [Fact]
    public void Third_failure_in_a_row_locks_until_the_lockout_ends()
    {
        var user = User.Create("alice", UserRole.User, "hash");
        // A threshold of 3 is passed on each call, and the first two failures leave the account
        // open.
        user.RecordFailedLogin(Now, 3, Lockout);
        user.RecordFailedLogin(Now, 3, Lockout);
        Assert.False(user.IsLockedOut(Now));

        user.RecordFailedLogin(Now, 3, Lockout);
        // The account is still locked 14 minutes later but free exactly when the lockout ends, so
        // the end time is exclusive.
        Assert.True(user.IsLockedOut(Now.AddMinutes(14)));
        Assert.False(user.IsLockedOut(Now + Lockout));
    }

    [Fact]
    public void Successful_login_resets_the_count_and_unlock_ends_a_lockout()
    {
        var user = User.Create("alice", UserRole.User, "hash");
        user.RecordFailedLogin(Now, 2, Lockout);
        // A successful login clears the count, so the single failure after it stays under the
        // threshold of 2.
        user.RecordSuccessfulLogin(Now);
        user.RecordFailedLogin(Now, 2, Lockout);
        Assert.False(user.IsLockedOut(Now));

        user.RecordFailedLogin(Now, 2, Lockout);
        Assert.True(user.IsLockedOut(Now));
        user.Unlock();
        Assert.False(user.IsLockedOut(Now));
    }

    [Fact]
    public void Password_change_renews_the_stamp_but_a_hash_upgrade_does_not()
    {
        var user = User.Create("alice", UserRole.User, "hash", PasswordHashFormat.LegacyMd5Wrapped);
        var stamp = user.SecurityStamp;
        // Rehashing to a new format keeps the security stamp; SetPassword below replaces it.
        user.UpgradePasswordHash("rehash", PasswordHashFormat.Identity);
        Assert.Equal(stamp, user.SecurityStamp);

        user.SetPassword("new", PasswordHashFormat.Identity, mustChangePassword: false, at: Now);
        Assert.NotEqual(stamp, user.SecurityStamp);
        // SetPassword also stores the new hash, the must-change flag and the change time.
        Assert.Equal(("new", false, Now), (user.PasswordHash, user.MustChangePassword, user.PasswordChangedUtc!.Value));
    }

    /// <summary>
    /// Input is trimmed. A two-character name, an inner space or a blank name is refused. The final
    /// assertion shows that normalisation ignores case.
    /// </summary>
    [Theory]
    [InlineData(" Dr.Smith_2@lab-a ", "Dr.Smith_2@lab-a")]
    [InlineData("ab", null)]
    [InlineData("al ice", null)]
    [InlineData("  ", null)]
    public void User_names_are_trimmed_and_limited_to_safe_characters(string input, string? expected)
    {
        if (expected is null)
        {
            Assert.Throws<DomainException>(() => User.ValidateUserName(input));
            return;
        }

        Assert.Equal(expected, User.ValidateUserName(input));
        Assert.Equal(User.Normalize("dr.smith_2@LAB-A"), User.Create(input, UserRole.Guest, "h").NormalizedUserName);
    }
}
