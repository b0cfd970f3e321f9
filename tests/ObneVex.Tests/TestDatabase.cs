using DorveLia_DataAccess.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ObneVex.Tests;

/// <summary>
/// The library as a host builds it: src's appsettings.json and AddObneVexServices, on a
/// PostgreSQL database of this run's own, made from the model and dropped at the end.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public IConfiguration Configuration { get; }
    public ServiceProvider Services { get; }

    public TestDatabase()
    {
        var baseConfiguration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .Build();
        var connection = baseConfiguration.GetConnectionString("DefaultConnection")!
            .Replace("Database=obnevex", $"Database=obnevex_test_{Guid.NewGuid():N}");
        Configuration = new ConfigurationBuilder()
            .AddConfiguration(baseConfiguration)
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultConnection"] = connection })
            .Build();

        Services = new ServiceCollection().AddObneVexServices(Configuration).BuildServiceProvider();
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
    }

    public IServiceScope NewScope() => Services.CreateScope();

    /// <summary>Adds rows straight to the database, for data that no service of the library creates.</summary>
    public void Seed(params object[] entities)
    {
        using var scope = NewScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        context.AddRange(entities);
        context.SaveChanges();
    }

    public void Dispose()
    {
        using (var scope = NewScope())
        {
            scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureDeleted();
        }
        Services.Dispose();
    }
}

[CollectionDefinition("database")]
public class DatabaseCollection : ICollectionFixture<TestDatabase>
{
}

public static class ScopeExtensions
{
    public static T Get<T>(this IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();
}
