/*
 * Round-trips the agent connection config through StoreService: empty before saving, saved values
 * and remote access read back, the JSON file written under the profile path, and empty again after
 * clearing.
 */
using HealthMonitor.AWS.Service.Data;
using HealthMonitor.AWS.Service.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace HealthMonitor.Tests.Shared;

public class StoreServiceTests
{
    [Fact]
    public async Task AgentConfig_SaveGetClear_RoundTrip()
    {
        // The static profile path is pointed at a fresh temp directory so the config file is
        // written there.
        LocalSetting.ProfilePath = Directory.CreateTempSubdirectory().FullName;
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Server:Environment"] = "dev" }).Build();
        var store = new StoreService(NullLogger<StoreService>.Instance, config);

        Assert.Equal("", (await store.GetClientConnectionConfig()).deviceId);
        await store.SaveClientConnectionConfig("dev-1", "uuid-1");
        await store.UpdateRemoteAccess(true);
        var saved = await store.GetClientConnectionConfig();
        // env comes from Server:Environment and serviceType is "VSS" without being passed in.
        Assert.Equal(("dev-1", "uuid-1", "dev", "VSS", true), (saved.deviceId, saved.machineUUID, saved.env, saved.serviceType, saved.enableRemoteAccess));
        Assert.True(File.Exists(Path.Combine(LocalSetting.ProfilePath, "VSS", "agentConfig.json")));

        await store.ClearClientConnectionConfig();
        // A new instance has to read from disk, so this checks that the clear reached the file.
        Assert.Equal("", (await new StoreService(NullLogger<StoreService>.Instance, config).GetClientConnectionConfig()).deviceId);
    }
}
