/*
 * Declares immutable records carrying user-administration requests and results: password resets,
 * deletions with an optional transfer target, ownership transfers, filtered user queries and role
 * descriptions.
 */
namespace ObvaTix.Application.Users;

using ObvaTix.Domain.Users;

public sealed record ResetPasswordRequest(string NewPassword, bool MustChangePassword = true);
public sealed record DeleteUserRequest(Guid? TransferToUserId, string Confirmation);
public sealed record TransferOwnershipRequest(Guid ToUserId, bool IncludePlacements = true);
public sealed record TransferResultDto(int SamplesTransferred, int PlacementsReassigned);
/// <summary>
/// Every filter defaults to null, so a query with no filters set can be built.
/// </summary>
public sealed record UserQuery(string? Search = null, UserRole? Role = null, bool? IsActive = null);
public sealed record RoleDto(UserRole Role, string Name, string Description, IReadOnlyList<string> Permissions);
