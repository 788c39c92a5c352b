/*
 * Unit-tests the static Access and Permissions rules against a fake ICurrentUser, with no server
 * involved. Caller is a record, so a test can derive a demoted copy with a with-expression that
 * keeps the same UserId. The cases cover the role ladder Guest, User and Admin, the super-admin
 * flag lifting any role to every right, and an unauthenticated caller getting none. They also
 * cover who sees private fields and who may modify a sample or remove a placement.
 */
using ObvaTix.Application.Abstractions;
using ObvaTix.Application.Common;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Users;

namespace ObvaTix.Tests.Application;

public class AccessTests
{
    /// <summary>
    /// Each Caller gets a new random UserId, unless a with-expression copies the UserId from
    /// another Caller.
    /// </summary>
    private sealed record Caller(UserRole Role, bool IsSuperAdmin = false, bool IsAuthenticated = true) : ICurrentUser
    {
        public Guid UserId { get; init; } = Guid.NewGuid();
        public string UserName => "caller";
        public bool MustChangePassword => false;
        public string? IpAddress => null;
    }

    /// <summary>
    /// Builds a sample owned by the given user, optionally marked private.
    /// </summary>
    private static Sample SampleOf(Guid ownerId, bool isPrivate = false)
        => new(1, Guid.NewGuid(), ownerId, "serum", null, null, isPrivate);

    /// <summary>
    /// Columns are the role, the super-admin flag and the signed-in flag, then the expected write,
    /// admin and super-admin results. The Require methods return null when access is granted, so a
    /// null result means allowed. The last row shows that an Admin who is not signed in gets
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(UserRole.Guest, false, true, false, false, false)]
    [InlineData(UserRole.User, false, true, true, false, false)]
    [InlineData(UserRole.Admin, false, true, true, true, false)]
    [InlineData(UserRole.Guest, true, true, true, true, true)]
    [InlineData(UserRole.Admin, false, false, false, false, false)]
    public void Role_ladder_grants_write_admin_and_superadmin(UserRole role, bool super, bool signedIn, bool write, bool admin, bool superAdmin)
    {
        var user = new Caller(role, super, signedIn);
        Assert.Equal(write, Access.RequireWrite(user) is null);
        Assert.Equal(admin, Access.RequireAdmin(user) is null);
        Assert.Equal(admin, Access.IsAdmin(user));
        Assert.Equal(superAdmin, Access.RequireSuperAdmin(user) is null);
    }

    [Fact]
    public void Private_fields_are_for_the_owner_and_admins_only()
    {
        // A guest owner still sees its own private fields, and an admin sees them too. Another
        // ordinary user does not, while anyone sees fields that are not private.
        var owner = new Caller(UserRole.Guest);
        Assert.True(Access.CanSeeFields(owner, owner.UserId, isPrivate: true));
        Assert.True(Access.CanSeeFields(new Caller(UserRole.Admin), owner.UserId, isPrivate: true));
        Assert.False(Access.CanSeeFields(new Caller(UserRole.User), owner.UserId, isPrivate: true));
        Assert.True(Access.CanSeeFields(new Caller(UserRole.Guest), owner.UserId, isPrivate: false));
    }

    [Fact]
    public void Only_a_writing_owner_or_an_admin_modifies_a_sample()
    {
        var owner = new Caller(UserRole.User);
        // This copy has the same UserId but the Guest role, showing that ownership alone is not
        // enough without write access.
        var demoted = owner with { Role = UserRole.Guest };
        var sample = SampleOf(owner.UserId);

        Assert.True(Access.CanModify(owner, sample));
        Assert.False(Access.CanModify(demoted, sample));
        Assert.False(Access.CanModify(new Caller(UserRole.User), sample));
        Assert.True(Access.CanModify(new Caller(UserRole.Admin), sample));
    }

    [Fact]
    public void The_owner_the_placer_or_an_admin_removes_a_placement()
    {
        var owner = new Caller(UserRole.User);
        var placer = new Caller(UserRole.User);
        var sample = SampleOf(owner.UserId);
        // The placement is made by a different user from the owner, so the placer's rights can be
        // tested separately.
        var placement = sample.AddPlacement(Guid.NewGuid(), 0, placer.UserId, DateTime.UtcNow);

        Assert.True(Access.CanRemove(owner, sample, placement));
        Assert.True(Access.CanRemove(placer, sample, placement));
        Assert.False(Access.CanRemove(placer with { Role = UserRole.Guest }, sample, placement));
        Assert.False(Access.CanRemove(new Caller(UserRole.User), sample, placement));
        // The super-admin flag outweighs even the Guest role.
        Assert.True(Access.CanRemove(new Caller(UserRole.Guest, IsSuperAdmin: true), sample, placement));
    }

    [Fact]
    public void Permissions_follow_the_role_and_superadmin_gets_all()
    {
        // Permission lists are cumulative and ordered by rank. The super-admin flag yields all
        // four whatever the role.
        Assert.Equal(["reader"], Permissions.For(UserRole.Guest));
        Assert.Equal(["reader", "writer"], Permissions.For(UserRole.User));
        Assert.Equal(["reader", "writer", "admin", "superadmin"], Permissions.For(UserRole.Guest, isSuperAdmin: true));
    }
}
