using System.Security.Claims;
using ObvaTix.Application.Abstractions;
using ObvaTix.Domain.Users;

namespace ObvaTix.Api.Security;

/// <summary>
/// The caller of the current request: name and id from the cookie's claims, role and flags from
/// the Users row that <see cref="SessionCookie"/> loaded while validating the cookie.
/// </summary>
public sealed class HttpCurrentUser(IHttpContextAccessor accessor) : ICurrentUser
{
    private HttpContext? Http => accessor.HttpContext;
    private User? Row => Http?.Items[typeof(User)] as User;

    public bool IsAuthenticated => Http?.User.Identity?.IsAuthenticated == true && Row is not null;
    public Guid UserId => Guid.Parse(Http!.User.FindFirstValue(ClaimTypes.NameIdentifier)!);
    public string UserName => Http?.User.Identity?.Name ?? string.Empty;
    public UserRole Role => Row?.Role ?? UserRole.Guest;
    public bool IsSuperAdmin => Row?.IsSuperAdmin ?? false;
    public bool MustChangePassword => Row?.MustChangePassword ?? false;
    public string? IpAddress => Http?.Connection.RemoteIpAddress?.ToString();
}
