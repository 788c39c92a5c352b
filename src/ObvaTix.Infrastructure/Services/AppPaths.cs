/*
 * Turns a data directory into absolute paths for backups, imports and logs beneath it, all fixed
 * in the constructor. EnsureCreated makes all four directories on disk.
 */
using ObvaTix.Application.Abstractions;

namespace ObvaTix.Infrastructure.Services;

/// <summary>Filesystem locations below the data directory.</summary>
public sealed class AppPaths : IAppPaths
{
    public AppPaths(string dataDirectory)
    {
        // A relative path resolves against the current working directory at construction; with a
        // working directory of /srv, "data" becomes /srv/data.
        DataDirectory = Path.GetFullPath(dataDirectory);
        BackupDirectory = Path.Combine(DataDirectory, "backups");
        ImportDirectory = Path.Combine(DataDirectory, "imports");
        LogDirectory = Path.Combine(DataDirectory, "logs");
    }

    public string DataDirectory { get; }
    public string BackupDirectory { get; }
    public string ImportDirectory { get; }
    public string LogDirectory { get; }

    public void EnsureCreated()
    {
        // Succeeds when the directory already exists and creates missing parents.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(ImportDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
