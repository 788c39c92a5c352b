namespace ObvaTix.Application.Abstractions;

/// <summary>
/// The first-run administrator credential. Once the administrator has signed in, the value
/// is cleared.
/// </summary>
public interface IBootstrapCredentialStore
{
    /// <summary>Called once the administrator has signed in; the password is dead from here.</summary>
    void Clear();
}
