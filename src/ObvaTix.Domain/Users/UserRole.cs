namespace ObvaTix.Domain.Users;

/// <summary>
/// Account role.
/// </summary>
public enum UserRole
{
    /// <summary>
    /// The value 0 makes Guest the default role for an unset field.
    /// </summary>
    Guest = 0,
    User = 1,
    Admin = 2,
}
