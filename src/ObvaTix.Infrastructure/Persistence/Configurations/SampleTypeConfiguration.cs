/*
 * Maps sample types and their field definitions, storing each field's option list inside that
 * field's own row.
 */
using ObvaTix.Domain.Samples;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ObvaTix.Infrastructure.Persistence.Configurations;

/// <summary>The sample type aggregate and its field definitions.</summary>
internal sealed class SampleTypeConfiguration :
    IEntityTypeConfiguration<SampleType>,
    IEntityTypeConfiguration<SampleFieldDefinition>
{
    public void Configure(EntityTypeBuilder<SampleType> builder) => builder.Ignore(t => t.OrderedFields);

    public void Configure(EntityTypeBuilder<SampleFieldDefinition> builder)
    {
        builder.ToTable("SampleFieldDefinitions");
        // EF reads and writes the list through the _options field and stores it as JSON in one
        // column.
        builder.PrimitiveCollection(f => f.Options).HasField("_options");
    }
}
