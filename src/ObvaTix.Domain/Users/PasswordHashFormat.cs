namespace ObvaTix.Domain.Users;

/// <summary>
/// Which algorithm produced a stored password hash.
/// </summary>
public enum PasswordHashFormat
{
    /// <summary>
    /// The value 0 makes Identity the default format for an unset field.
    /// </summary>
    Identity = 0,

    LegacyMd5Wrapped = 1,
}
