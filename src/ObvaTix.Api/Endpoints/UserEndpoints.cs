/*
 * Maps the user routes under /api/users. The group sets no policy, so each route names its own.
 * The lookup and the role list need Reader, and every other route needs Admin: listing and reading
 * users, creating, updating and deleting them, resetting passwords, activating and unlocking.
 */
using Microsoft.AspNetCore.Mvc;
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Common;
using ObvaTix.Application.Users;
using ObvaTix.Domain.Users;

namespace ObvaTix.Api.Endpoints;

/// <summary>User administration; the lookup and the role list are open to every reader.</summary>
public static class UserEndpoints
{
    public static void MapUserEndpoints(this IEndpointRouteBuilder app)
    {
        var users = app.MapGroup("/api/users");

        // Filters and paging come from the query string and are all optional; a missing page or
        // pageSize becomes 1 or 50, as in the other paged lists.
        users.MapGet("/", async (string? search, UserRole? role, bool? isActive, int? page, int? pageSize, UserService service, CancellationToken ct) =>
            (await service.ListAsync(new UserQuery(search, role, isActive), new PageRequest(page ?? 1, pageSize ?? 50), ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
        users.MapGet("/lookup", async (UserService service, CancellationToken ct) =>
            Results.Ok(await service.LookupAsync(ct)))
            .RequireAuthorization(Policies.Reader);
        // Roles is a static member of UserService, so the route returns it without resolving the
        // service.
        users.MapGet("/roles", () => Results.Ok(UserService.Roles))
            .RequireAuthorization(Policies.Reader);
        users.MapGet("/{id:guid}", async (Guid id, UserService service, CancellationToken ct) =>
            (await service.GetAsync(id, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
        users.MapPost("/", async (CreateUserRequest request, UserService service, CancellationToken ct) =>
            (await service.CreateAsync(request, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
        users.MapPut("/{id:guid}", async (Guid id, UpdateUserRequest request, UserService service, CancellationToken ct) =>
            (await service.UpdateAsync(id, request, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
        // Deleting needs a JSON body with the request; a delete sent without a body fails binding
        // with 400.
        users.MapDelete("/{id:guid}", async (Guid id, [FromBody] DeleteUserRequest request, UserService service, CancellationToken ct) =>
            (await service.DeleteAsync(id, request, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
        users.MapPost("/{id:guid}/reset-password", async (Guid id, ResetPasswordRequest request, UserService service, CancellationToken ct) =>
            (await service.ResetPasswordAsync(id, request, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
        // active is not in the route, so it is read from the query string, as in ?active=false; a
        // request without it fails binding with 400.
        users.MapPost("/{id:guid}/active", async (Guid id, bool active, UserService service, CancellationToken ct) =>
            (await service.SetActiveAsync(id, active, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
        users.MapPost("/{id:guid}/unlock", async (Guid id, UserService service, CancellationToken ct) =>
            (await service.UnlockAsync(id, ct)).ToHttp())
            .RequireAuthorization(Policies.Admin);
    }
}
