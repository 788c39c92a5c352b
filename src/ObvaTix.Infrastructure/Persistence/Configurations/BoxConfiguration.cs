using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObvaTix.Infrastructure.Persistence.Configurations;

/// <summary>Boxes and the favorites that point at them.</summary>
internal sealed class BoxConfiguration : IEntityTypeConfiguration<Box>, IEntityTypeConfiguration<Favorite>
{
    public void Configure(EntityTypeBuilder<Box> builder)
    {
        // One box per slot of a leaf node.
        builder.HasIndex(b => new { b.FreezerId, b.L1, b.L2, b.L3, b.L4, b.L5, b.Slot }).IsUnique();
        builder.HasOne<Freezer>().WithMany().HasForeignKey(b => b.FreezerId);
        builder.HasOne<BoxType>().WithMany().HasForeignKey(b => b.BoxTypeId).OnDelete(DeleteBehavior.Restrict);
    }

    public void Configure(EntityTypeBuilder<Favorite> builder)
    {
        // Favorites are deleted explicitly before their box.
        builder.HasOne<Box>().WithMany().HasForeignKey(f => f.BoxId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne<User>().WithMany().HasForeignKey(f => f.UserId);
    }
}
