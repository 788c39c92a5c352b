namespace ObvaTix.Application.Users;

/// <summary>
/// The values needed to build a principal for a verified sign-in: <see cref="UserName"/>
/// seeds the <see cref="System.Security.Claims.ClaimTypes.Name"/> claim, and
/// <see cref="SecurityStamp"/> guards the session.
/// </summary>
/// <param name="Id">Stable identity carried in the <see cref="System.Security.Claims.ClaimTypes.NameIdentifier"/> claim.</param>
/// <param name="UserName">Displayed as the identity's name.</param>
/// <param name="SecurityStamp">The server-side session guard.</param>
/// <param name="MustChangePassword">Set on a temporary password that has to be changed before a session is issued.</param>
public sealed record AuthenticatedUser(Guid Id, string UserName, string SecurityStamp, bool MustChangePassword);
