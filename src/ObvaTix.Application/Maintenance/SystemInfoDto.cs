namespace ObvaTix.Application.Maintenance;

/// <summary>Basic, non-sensitive system information for the admin panel.</summary>
public sealed record SystemInfoDto(
    string ApplicationVersion,
    string Environment,
    string DatabaseProvider,
    string DataDirectory,
    long DatabaseSizeBytes,
    int Users,
    int Freezers,
    int Samples,
    int Placements,
    int AuditEvents,
    DateTime ServerTimeUtc);
