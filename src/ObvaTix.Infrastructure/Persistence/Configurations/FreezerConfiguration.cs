using ObvaTix.Domain.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObvaTix.Infrastructure.Persistence.Configurations;

/// <summary>The freezer aggregate: its levels, plus the nodes and exceptions kept beside it.</summary>
internal sealed class FreezerConfiguration :
    IEntityTypeConfiguration<Freezer>,
    IEntityTypeConfiguration<StorageLevelDefinition>,
    IEntityTypeConfiguration<StorageConfigurationOverride>,
    IEntityTypeConfiguration<StorageNode>
{
    public void Configure(EntityTypeBuilder<Freezer> builder)
    {
        builder.Ignore(f => f.OrderedLevels);
        // UpdateDetails stores a blank description as null.
        builder.Property(f => f.Description).IsRequired(false);
        // A box type in use is replaced before it is deleted, never deleted along with freezers.
        builder.HasOne<BoxType>().WithMany().HasForeignKey(f => f.DefaultBoxTypeId).OnDelete(DeleteBehavior.Restrict);
        builder.HasMany(f => f.Levels).WithOne().HasForeignKey(l => l.FreezerId).OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<StorageLevelDefinition> builder)
    {
        builder.ToTable("StorageLevelDefinitions");
        // Reconfigure keeps a level's identity by its depth.
        builder.HasKey(l => new { l.FreezerId, l.Depth });
    }

    public void Configure(EntityTypeBuilder<StorageConfigurationOverride> builder)
    {
        builder.ToTable("StorageConfigurationOverrides");
        builder.HasOne<Freezer>().WithMany().HasForeignKey(o => o.FreezerId);
    }

    public void Configure(EntityTypeBuilder<StorageNode> builder) =>
        builder.HasOne<Freezer>().WithMany().HasForeignKey(n => n.FreezerId);
}
