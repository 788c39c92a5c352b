using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObvaTix.Infrastructure.Persistence.Configurations;

/// <summary>
/// Samples with their values, placements and movements, and the studies they name. Movements
/// keep plain box ids, so the history outlives the boxes.
/// </summary>
internal sealed class SampleConfiguration :
    IEntityTypeConfiguration<Sample>,
    IEntityTypeConfiguration<SampleFieldValue>,
    IEntityTypeConfiguration<SamplePlacement>,
    IEntityTypeConfiguration<SampleMovement>,
    IEntityTypeConfiguration<Study>
{
    public void Configure(EntityTypeBuilder<Sample> builder)
    {
        builder.HasOne<SampleType>().WithMany().HasForeignKey(s => s.SampleTypeId);
        builder.HasOne<User>().WithMany().HasForeignKey(s => s.OwnerId);
    }

    public void Configure(EntityTypeBuilder<SampleFieldValue> builder) =>
        builder.HasOne<SampleFieldDefinition>().WithMany().HasForeignKey(v => v.FieldDefinitionId);

    public void Configure(EntityTypeBuilder<SamplePlacement> builder)
    {
        // One sample per position of a box.
        builder.HasIndex(p => new { p.BoxId, p.Position }).IsUnique();
        builder.HasOne<Box>().WithMany().HasForeignKey(p => p.BoxId);
    }

    public void Configure(EntityTypeBuilder<SampleMovement> builder) =>
        builder.HasOne<Sample>().WithMany().HasForeignKey(m => m.SampleId);

    public void Configure(EntityTypeBuilder<Study> builder) => builder.HasIndex(s => s.Code).IsUnique();
}
