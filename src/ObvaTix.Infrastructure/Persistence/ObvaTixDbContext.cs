/*
 * Entity Framework Core context that exposes the application's entity sets and stamps rows just
 * before they are saved. Both SaveChanges overloads run StampEntities before the base save.
 * StampEntities refuses any change or deletion of an audit event, sets Version on versioned
 * entities, and fills creation and update time and user on audited entities. Time comes from the
 * injected clock and the user from the current user, falling back to DateTime.UtcNow and no user
 * when those are null. ExpectVersion is called before a save to set the version the caller read,
 * so that the save writes that version plus one.
 */
using ObvaTix.Application.Abstractions;
using ObvaTix.Domain.Audit;
using ObvaTix.Domain.Common;
using ObvaTix.Domain.DataImport;
using ObvaTix.Domain.Legacy;
using ObvaTix.Domain.Printing;
using ObvaTix.Domain.Samples;
using ObvaTix.Domain.Storage;
using ObvaTix.Domain.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;

namespace ObvaTix.Infrastructure.Persistence;

public sealed class ObvaTixDbContext(DbContextOptions<ObvaTixDbContext> options, IClock clock, ICurrentUser currentUser) : DbContext(options), IObvaTixDbContext
{
    /// <summary>
    /// Passes null for the clock and the current user, so StampEntities then stamps with
    /// DateTime.UtcNow and leaves user ids null.
    /// </summary>
    public ObvaTixDbContext(DbContextOptions<ObvaTixDbContext> options) : this(options, null!, null!)
    {
    }
    public DbSet<User> Users => Set<User>();
    public DbSet<UserPreference> UserPreferences => Set<UserPreference>();
    public DbSet<Freezer> Freezers => Set<Freezer>();
    public DbSet<StorageConfigurationOverride> StorageOverrides => Set<StorageConfigurationOverride>();
    public DbSet<StorageNode> StorageNodes => Set<StorageNode>();
    public DbSet<BoxType> BoxTypes => Set<BoxType>();
    public DbSet<Box> Boxes => Set<Box>();
    public DbSet<Favorite> Favorites => Set<Favorite>();
    public DbSet<SampleType> SampleTypes => Set<SampleType>();
    public DbSet<SampleFieldDefinition> SampleFields => Set<SampleFieldDefinition>();
    public DbSet<Sample> Samples => Set<Sample>();
    public DbSet<Study> Studies => Set<Study>();
    public DbSet<SampleFieldValue> SampleFieldValues => Set<SampleFieldValue>();
    public DbSet<SamplePlacement> SamplePlacements => Set<SamplePlacement>();
    public DbSet<SampleMovement> SampleMovements => Set<SampleMovement>();
    public DbSet<BarcodeSequence> BarcodeSequences => Set<BarcodeSequence>();
    public DbSet<PrinterProfile> PrinterProfiles => Set<PrinterProfile>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<ImportJob> ImportJobs => Set<ImportJob>();
    public DbSet<LegacyIdMapping> LegacyIdMappings => Set<LegacyIdMapping>();

    /// <summary>
    /// Starts a transaction on the underlying database connection; the caller owns and disposes the
    /// returned transaction.
    /// </summary>
    public Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        => Database.BeginTransactionAsync(cancellationToken);

    /// <summary>
    /// Overwrites the tracked original Version with the caller's value, so StampEntities computes
    /// the new version from it; for example, an expected 4 makes the saved row carry 5.
    /// </summary>
    public void ExpectVersion<TEntity>(TEntity entity, long expectedVersion) where TEntity : class
    {
        var version = Entry(entity).Property("Version");
        version.OriginalValue = expectedVersion;
        // Marked modified, so the row is compared and its version raised even when only its
        // child rows change.
        version.IsModified = true;
    }

    /// <summary>
    /// Detaches every tracked entity, so pending inserts, edits and deletes are dropped without
    /// touching the database.
    /// </summary>
    public void DiscardChanges() => ChangeTracker.Clear();

    /// <summary>
    /// The parameterless DbContext.SaveChanges routes through this overload, so every save is
    /// stamped.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampEntities();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        StampEntities();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ObvaTixDbContext).Assembly);
        // The flag tells the shared conventions whether the configured provider is SQLite.
        ModelConventions.Apply(modelBuilder, Database.IsSqlite());
    }

    private void StampEntities()
    {
        // Refreshes entry states first, so entities edited without change notifications are seen
        // as Modified when states are read below.
        ChangeTracker.DetectChanges();
        // One timestamp is taken per save, so all rows written together share the same time.
        var now = clock?.UtcNow ?? DateTime.UtcNow;
        // An unauthenticated or absent user yields a null user id.
        Guid? userId = currentUser?.IsAuthenticated == true ? currentUser.UserId : null;
        foreach (var entry in ChangeTracker.Entries())
        {
            // Added audit events pass, but any update or delete throws before anything reaches the
            // database, and the whole save is rejected.
            if (entry.Entity is AuditEvent && entry.State is EntityState.Modified or EntityState.Deleted)
            {
                throw new InvalidOperationException("Audit events are immutable and cannot be modified or deleted.");
            }
            if (entry.State is EntityState.Added or EntityState.Modified)
            {
                if (entry.Entity is IVersioned)
                {
                    var version = entry.Property(nameof(IVersioned.Version));
                    // Inserts start at 1 and updates take the original plus one; an original of 3
                    // becomes 4. The cast assumes the property holds a long.
                    version.CurrentValue = entry.State == EntityState.Added ? 1L : (long)version.OriginalValue! + 1L;
                }
                if (entry.Entity is IAuditedEntity)
                {
                    var created = entry.Property(nameof(IAuditedEntity.CreatedUtc));
                    var createdBy = entry.Property(nameof(IAuditedEntity.CreatedById));
                    if (entry.State == EntityState.Added)
                    {
                        // A creation time already set on an added row (for example, one carried
                        // over) is kept along with its creator; only an unset time receives now
                        // and the current user.
                        if ((DateTime)created.CurrentValue! == default)
                        {
                            created.CurrentValue = now;
                            createdBy.CurrentValue ??= userId;
                        }
                        // On insert, the update fields mirror the creation fields, so a new row
                        // reports the same created and updated stamp.
                        entry.Property(nameof(IAuditedEntity.UpdatedUtc)).CurrentValue = created.CurrentValue;
                        entry.Property(nameof(IAuditedEntity.UpdatedById)).CurrentValue = createdBy.CurrentValue ?? userId;
                    }
                    else
                    {
                        // Every modification overwrites the update stamp with now and the current
                        // user, which is null when nobody is signed in.
                        entry.Property(nameof(IAuditedEntity.UpdatedUtc)).CurrentValue = now;
                        entry.Property(nameof(IAuditedEntity.UpdatedById)).CurrentValue = userId;
                    }
                }
            }
        }
    }
}
