using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ObvaTix.Application.Abstractions;

/// <summary>
/// The single application database boundary. Services depend on this rather than on
/// <c>DbContext</c> directly, which keeps the Application layer testable without any
/// relational provider.
/// </summary>
public interface IObvaTixDbContext
{
    /// <summary>
    /// Every table the Application layer can reach is listed here, so a new entity set must be
    /// added to this interface before services can query it.
    /// </summary>
    DbSet<Domain.Users.User> Users { get; }
    DbSet<Domain.Users.UserPreference> UserPreferences { get; }
    DbSet<Domain.Storage.Freezer> Freezers { get; }
    DbSet<Domain.Storage.StorageConfigurationOverride> StorageOverrides { get; }
    DbSet<Domain.Storage.StorageNode> StorageNodes { get; }
    DbSet<Domain.Storage.BoxType> BoxTypes { get; }
    DbSet<Domain.Storage.Box> Boxes { get; }
    DbSet<Domain.Storage.Favorite> Favorites { get; }
    DbSet<Domain.Samples.SampleType> SampleTypes { get; }
    DbSet<Domain.Samples.SampleFieldDefinition> SampleFields { get; }
    DbSet<Domain.Samples.Sample> Samples { get; }
    DbSet<Domain.Samples.Study> Studies { get; }
    DbSet<Domain.Samples.SampleFieldValue> SampleFieldValues { get; }
    DbSet<Domain.Samples.SamplePlacement> SamplePlacements { get; }
    DbSet<Domain.Samples.SampleMovement> SampleMovements { get; }
    DbSet<Domain.Printing.BarcodeSequence> BarcodeSequences { get; }
    DbSet<Domain.Printing.PrinterProfile> PrinterProfiles { get; }
    /// <summary>
    /// The audit trail, read by the audit report with no tracking.
    /// </summary>
    DbSet<Domain.Audit.AuditEvent> AuditEvents { get; }
    DbSet<Domain.DataImport.ImportJob> ImportJobs { get; }
    DbSet<Domain.Legacy.LegacyIdMapping> LegacyIdMappings { get; }

    /// <summary>
    /// Pending changes, including any version armed by ExpectVersion, are written out only here.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller owns the returned transaction and must commit or dispose it.
    /// </summary>
    Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Arms optimistic-concurrency checking for the next <see cref="SaveChangesAsync"/>: the value
    /// read while rendering a screen must still be the stored value, else the save fails and
    /// nothing is written.
    /// </summary>
    void ExpectVersion<TEntity>(TEntity entity, long expectedVersion)
        where TEntity : class;

    /// <summary>
    /// Throws away every uncommitted change on the boundary, so a later save cannot write those
    /// same changes out.
    /// </summary>
    void DiscardChanges();
}
