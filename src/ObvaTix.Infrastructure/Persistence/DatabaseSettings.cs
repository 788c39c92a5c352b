namespace ObvaTix.Infrastructure.Persistence;

/// <summary>Database engines this build can use.</summary>
public enum DatabaseProvider
{
    Sqlite,
}

/// <summary>The engine and connection string every context and backup of this process uses.</summary>
public sealed record DatabaseSettings(DatabaseProvider Provider, string ConnectionString);
