namespace ObvaTix.Application.Abstractions;

/// <summary>
/// Where ObvaTix keeps its mutable data - the database, backups, imports, log file - resolved
/// by the host.
/// </summary>
public interface IAppPaths
{
    /// <summary>
    /// Each path is supplied by the host, so nothing here assumes a fixed location on disk.
    /// </summary>
    string DataDirectory { get; }
    string BackupDirectory { get; }

    /// <summary>Where uploaded import payloads are kept.</summary>
    string ImportDirectory { get; }
    string LogDirectory { get; }
}
