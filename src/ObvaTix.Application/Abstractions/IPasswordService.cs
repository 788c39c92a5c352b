namespace ObvaTix.Application.Abstractions;

/// <summary>
/// Password hashing. Stored hashes in the legacy format keep verifying and are reported for
/// re-hashing.
/// </summary>
public interface IPasswordService
{
    /// <summary>Hash a new password.</summary>
    string Hash(string password);

    /// <summary>Verify, and report whether the stored hash can later be tightened.</summary>
    PasswordCheck Verify(Domain.Users.User user, string password);

    /// <summary>
    /// Burns the same hashing cost as <see cref="Verify"/> without comparing anything, for an
    /// unknown user or one with no password set. Keeps response time uniform across every failure
    /// mode, so a login cannot be probed to learn whether an account exists.
    /// </summary>
    void VerifyDummy(string password);
}

/// <summary>
/// Callers must treat both success values as a correct password; only Failed rejects it.
/// </summary>
public enum PasswordCheck
{
    /// <summary>
    /// Returned for a wrong password.
    /// </summary>
    Failed,
    /// <summary>
    /// Correct password with a hash already in the current format; nothing to store.
    /// </summary>
    Success,

    /// <summary>
    /// The password is correct but the stored hash uses the legacy format. The caller should
    /// silently re-hash with the current scheme, without ever storing the plaintext.
    /// </summary>
    SuccessRehashNeeded,
}
