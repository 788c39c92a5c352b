using ObvaTix.Domain.Users;

namespace ObvaTix.Application.Users;

/// <summary>
/// The full authenticated session as one payload: who the caller is, the role the server has
/// resolved, the effective permission vocabulary, and the caller's preferences.
/// </summary>
/// <param name="Id">The signed-in account.</param>
/// <param name="UserName">The sign-in name, shown in the identity block.</param>
/// <param name="DisplayName">The human name shown alongside the role.</param>
/// <param name="Role">The role ladder rung; drives which administration surfaces exist.</param>
/// <param name="IsSuperAdmin">Whether the caller short-circuits every permission check.</param>
/// <param name="MustChangePassword">
/// True when the server forced a password change; the client walks the caller through the
/// forced change before releasing the shell.
/// </param>
/// <param name="Permissions">The effective permission vocabulary as stored names.</param>
/// <param name="Preferences">The caller's preferences.</param>
public sealed record MeDto(
    Guid Id,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsSuperAdmin,
    bool MustChangePassword,
    IReadOnlyList<string> Permissions,
    PreferenceDto Preferences);
