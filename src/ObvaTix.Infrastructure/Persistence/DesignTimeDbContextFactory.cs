using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ObvaTix.Infrastructure.Persistence;

/// <summary>Builds the context for dotnet-ef, which only generates migrations and never opens the file.</summary>
internal sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<ObvaTixDbContext>
{
    public ObvaTixDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<ObvaTixDbContext>().UseSqlite("Data Source=obvatix.db").Options);
}
