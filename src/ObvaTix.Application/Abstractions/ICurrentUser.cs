using ObvaTix.Domain.Users;

namespace ObvaTix.Application.Abstractions;

/// <summary>
/// The authenticated caller, surfaced to services without leaking ASP.NET Core types into
/// the Application layer.
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// The other members are only meaningful when this is true.
    /// </summary>
    bool IsAuthenticated { get; }
    Guid UserId { get; }
    string UserName { get; }
    UserRole Role { get; }
    /// <summary>
    /// Held apart from Role, so super-admin status is not inferred from the role value.
    /// </summary>
    bool IsSuperAdmin { get; }

    /// <summary>True until the user has set their own password.</summary>
    bool MustChangePassword { get; }

    /// <summary>The calling machine.</summary>
    string? IpAddress { get; }
}
