using HealthMonitor.LocalStorage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace HealthMonitor.Tests.Storage;

/// <summary>
/// The storage as the program sets it up: AddLocalContextSetup over a temp Server:DBPath.
/// </summary>
public sealed class StorageHost : IDisposable
{
    private static readonly object Setup = new();

    public StorageHost(string dbPath = null, Action<IServiceCollection> configure = null, Dictionary<string, string> settings = null)
    {
        DbPath = dbPath ?? Directory.CreateTempSubdirectory().FullName;
        settings ??= new Dictionary<string, string>();
        settings["Server:DBPath"] = DbPath;
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton(Configuration);
        // The SqlSugar client takes StorageContext's static connection string when it is made, so
        // hosts built in parallel by other test classes must not swap it in between.
        lock (Setup)
        {
            services.AddLocalContextSetup(Configuration);
            configure?.Invoke(services);
            Provider = services.BuildServiceProvider();
            Provider.GetRequiredService<ISqlSugarClient>();
        }
        Scope = Provider.CreateScope();
    }

    public string DbPath { get; }
    public IConfiguration Configuration { get; }
    public string DbFile => Path.Combine(DbPath, "Health Monitoring", "HistoryStorage.db");
    public ServiceProvider Provider { get; }
    public IServiceScope Scope { get; }

    public T Get<T>() => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Runs SQL straight on the file, beside the program, to age rows or look at columns.
    /// </summary>
    public object Sql(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DbFile}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    public void Dispose()
    {
        Scope.Dispose();
        Provider.Dispose();
    }
}
