using ObvaTix.Domain.Users;

namespace ObvaTix.Application.Users;

/// <summary>
/// The minimal, non-sensitive view of a user that other modules may embed
/// (processed-by, created-by). Cross-module references carry an id and DTOs —
/// never the User entity itself.
/// </summary>
public sealed record UserLookupDto(Guid Id, string UserName, string DisplayName, UserRole Role);
