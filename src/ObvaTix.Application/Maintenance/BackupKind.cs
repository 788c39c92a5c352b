namespace ObvaTix.Application.Maintenance;

/// <summary>What a backup archive was taken for.</summary>
public enum BackupKind
{
    /// <summary>
    /// Names the reason a backup was taken; each Pre value marks a safety copy made before the step
    /// it names.
    /// </summary>
    Manual,
    PreRestore,
    PreMigration,
    PreReset,
    Uploaded,
    Scheduled,
    EndOfSession,
}
