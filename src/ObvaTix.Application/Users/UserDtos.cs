/*
 * Immutable records carry user account data between the application layer and its callers: a read
 * shape, a detail wrapper with two counts, and request shapes for creating and updating users.
 */
using ObvaTix.Domain.Users;

namespace ObvaTix.Application.Users;

/// <summary>
/// Nullable members may be absent, while CreatedUtc and Version always hold a value.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string UserName,
    string DisplayName,
    string? Email,
    string? Phone,
    string? Notes,
    UserRole Role,
    bool IsSuperAdmin,
    bool IsActive,
    bool MustChangePassword,
    bool IsLockedOut,
    DateTime? LockoutEndUtc,
    DateTime? LastLoginUtc,
    DateTime? PasswordChangedUtc,
    DateTime CreatedUtc,
    long Version);

public sealed record UserDetailDto(UserDto User, int OwnedSamples, int PlacedPositions);

/// <summary>
/// Optional fields default to null, and MustChangePassword is true unless the caller passes false.
/// </summary>
public sealed record CreateUserRequest(
    string UserName,
    string Password,
    UserRole Role,
    string? DisplayName = null,
    string? Email = null,
    string? Phone = null,
    string? Notes = null,
    bool MustChangePassword = true);

/// <summary>
/// Version is optional and defaults to null, and unlike CreateUserRequest this request carries no
/// password.
/// </summary>
public sealed record UpdateUserRequest(
    string UserName,
    UserRole Role,
    string? DisplayName,
    string? Email,
    string? Phone,
    string? Notes,
    long? Version = null);
