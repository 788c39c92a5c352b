/*
 * Maps the barcode sequence entity, adding a unique index on its name.
 */
using ObvaTix.Domain.Printing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObvaTix.Infrastructure.Persistence.Configurations;

/// <summary>Sequences are looked up by name ("default").</summary>
internal sealed class BarcodeSequenceConfiguration : IEntityTypeConfiguration<BarcodeSequence>
{
    /// <summary>
    /// Saving a second sequence with a name already in use fails.
    /// </summary>
    public void Configure(EntityTypeBuilder<BarcodeSequence> builder) => builder.HasIndex(s => s.Name).IsUnique();
}
