using HealthMonitor.Server.DependencyInjection;
using HealthMonitor.Tests.Storage;
using HealthMonitor.Tests.VSS;
using Microsoft.Extensions.DependencyInjection;

namespace HealthMonitor.Tests.Hosted;

/// <summary>
/// The program's services keep process-wide state (the storage's connection string, StoreService's
/// folder, AgentStatusService's payload, the first-pass flag), so these tests run alone.
/// </summary>
[CollectionDefinition("Hosted", DisableParallelization = true)]
public class HostedCollection
{
}

/// <summary>
/// The stand-in and a temp storage with the program's services (AddHealthMonitorServices), the
/// VMS section pointing at the stand-in with the account hm / "secret".
/// </summary>
internal sealed class ServerHost : IAsyncDisposable
{
    private ServerHost(VssStandIn standIn)
    {
        StandIn = standIn;
        Storage = new StorageHost(configure: s => s.AddHealthMonitorServices(), settings: new Dictionary<string, string>
        {
            ["VMS:port"] = standIn.Port.ToString(),
            ["VMS:UserName"] = "hm",
            ["VMS:Ticket"] = "cLNY5LS3x+aeElFE3ffREA=="
        });
    }

    public VssStandIn StandIn { get; }
    public StorageHost Storage { get; }

    public static async Task<ServerHost> StartAsync() => new(await VssStandIn.StartAsync());

    public T Create<T>() => ActivatorUtilities.CreateInstance<T>(Storage.Provider);

    public long Count(string table, string where) => (long)Storage.Sql($"SELECT COUNT(*) FROM {table} WHERE {where}");

    /// <summary>
    /// Polls the condition for up to 10 s.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        var waited = Task.Delay(TimeSpan.FromSeconds(10));
        while (!await condition())
        {
            Assert.False(waited.IsCompleted, "condition not met in 10 s");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Storage.Dispose();
        await StandIn.DisposeAsync();
    }
}
