/*
 * Maps users and preferences, tying each preference row to one user and keeping each normalized
 * user name unique.
 */
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObvaTix.Infrastructure.Persistence.Configurations;

/// <summary>Users with their one row of preferences.</summary>
internal sealed class UserConfiguration : IEntityTypeConfiguration<User>, IEntityTypeConfiguration<UserPreference>
{
    public void Configure(EntityTypeBuilder<User> builder) => builder.HasIndex(u => u.NormalizedUserName).IsUnique();

    public void Configure(EntityTypeBuilder<UserPreference> builder)
    {
        // With this index, saving a second preference row for the same user fails.
        builder.HasIndex(p => p.UserId).IsUnique();
        builder.HasOne<User>().WithMany().HasForeignKey(p => p.UserId);
    }
}
