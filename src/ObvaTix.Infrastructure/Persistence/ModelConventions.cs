using ObvaTix.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace ObvaTix.Infrastructure.Persistence;

/// <summary>Rules shared by every entity type, applied on top of the per-aggregate configurations.</summary>
internal static class ModelConventions
{
    /// <summary>Stored DateTimes are UTC; the database does not keep the kind, so it is restored on read.</summary>
    private static readonly ValueConverter<DateTime, DateTime> Utc =
        new(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    public static void Apply(ModelBuilder modelBuilder, bool isSqlite)
    {
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // Ids are Guid v7s made by the entity itself. Left to EF, a child added to a tracked
            // aggregate would be taken for an existing row because its key is already set.
            if (entity.FindProperty(nameof(Entity.Id)) is { } id)
            {
                id.ValueGenerated = ValueGenerated.Never;
            }
            // Saves compare the version read (or the one given to ExpectVersion) with the stored one.
            if (entity.FindProperty(nameof(IVersioned.Version)) is { } version)
            {
                version.IsConcurrencyToken = true;
            }
            foreach (var property in entity.GetProperties())
            {
                var type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                if (type == typeof(DateTime))
                {
                    property.SetValueConverter(Utc);
                }
                // SQLite keeps decimals as text, which it cannot compare, sort or sum; a double can.
                else if (isSqlite && type == typeof(decimal))
                {
                    property.SetProviderClrType(typeof(double));
                }
            }
        }
    }
}
