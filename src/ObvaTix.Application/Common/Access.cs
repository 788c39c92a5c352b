using ObvaTix.Application.Abstractions;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Users;

namespace ObvaTix.Application.Common;

/// <summary>
/// The role rules, checked by the services themselves. Guests read; users also add samples and
/// change their own; admins do everything; the built-in administrator passes every check.
/// </summary>
public static class Access
{
    public static bool IsAdmin(ICurrentUser user)
        => user.IsAuthenticated && (user.IsSuperAdmin || user.Role == UserRole.Admin);

    /// <summary>True for User and Admin; a guest only reads.</summary>
    public static bool CanWrite(ICurrentUser user)
        => user.IsAuthenticated && (user.IsSuperAdmin || user.Role >= UserRole.User);

    public static Error? RequireAdmin(ICurrentUser user)
        => IsAdmin(user) ? null : Error.Forbidden("Only administrators can perform this operation.");

    public static Error? RequireSuperAdmin(ICurrentUser user)
        => user.IsAuthenticated && user.IsSuperAdmin ? null : Error.Forbidden("Only the built-in administrator can perform this operation.");

    public static Error? RequireWrite(ICurrentUser user)
        => CanWrite(user) ? null : Error.Forbidden("Your role is read-only.");

    /// <summary>The ticket and custom fields of a private sample are for its owner and admins only.</summary>
    public static bool CanSeeFields(ICurrentUser user, Guid ownerId, bool isPrivate)
        => !isPrivate || IsAdmin(user) || (user.IsAuthenticated && user.UserId == ownerId);

    /// <summary>A writer may edit their own samples; admins may edit any.</summary>
    public static bool CanModify(ICurrentUser user, Sample sample)
        => IsAdmin(user) || (CanWrite(user) && user.UserId == sample.OwnerId);

    /// <summary>
    /// Emptying or moving a position: a writer who owns the sample or placed it there, or an admin.
    /// </summary>
    public static bool CanRemove(ICurrentUser user, Sample sample, SamplePlacement placement)
        => IsAdmin(user) || (CanWrite(user) && (user.UserId == sample.OwnerId || user.UserId == placement.PlacedById));
}

/// <summary>The permission vocabulary a role grants, named as the server's policies.</summary>
public static class Permissions
{
    public static IReadOnlyList<string> For(UserRole role, bool isSuperAdmin = false)
    {
        var names = new List<string> { "reader" };
        if (isSuperAdmin || role >= UserRole.User) names.Add("writer");
        if (isSuperAdmin || role == UserRole.Admin) names.Add("admin");
        if (isSuperAdmin) names.Add("superadmin");
        return names;
    }
}
