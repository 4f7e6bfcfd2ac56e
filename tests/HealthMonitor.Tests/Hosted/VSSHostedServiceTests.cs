using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Services.Host;
using HealthMonitor.Tests.VSS;
using Meltalix.Shared.Data.Service;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Tests.Hosted;

[Collection("Hosted")]
public class VSSHostedServiceTests
{
    /// <summary>
    /// Starts the service (its first tick runs at once), waits for the request refresh that ends
    /// the pass, and stops it again.
    /// </summary>
    private static async Task Pass(ServerHost host, VSSHostedService service)
    {
        var vss = host.Storage.Get<IVSSService>();
        var done = new TaskCompletionSource();
        // TrySetResult instead of SetResult, because a second raise before the handler is removed
        // would make SetResult throw on the already completed source.
        Func<Task> refreshed = () => Task.FromResult(done.TrySetResult());
        // Subscribing before StartAsync keeps the first tick, which runs at once, from ending
        // before anyone listens.
        vss.AsyncLocalVSSRefreshRequested += refreshed;
        await service.StartAsync(CancellationToken.None);
        // WaitAsync throws a TimeoutException after 30 s, so a pass that never ends fails the test
        // instead of hanging it.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await service.StopAsync(CancellationToken.None);
        // Unsubscribing keeps handlers from earlier calls from piling up when a test runs several
        // passes.
        vss.AsyncLocalVSSRefreshRequested -= refreshed;
    }

    [Fact]
    public async Task Pass_StoresHistoryWithRecordingModes_ServerCounts_AndConnectionTimestamps()
    {
        await using var host = await ServerHost.StartAsync();
        using var service = host.Create<VSSHostedService>();

        await Pass(host, service);

        var histories = host.Storage.Get<IDeviceHistoryRepository>();
        // Reads at most five histories and requires exactly one history holding exactly one
        // recording mode for the uid.
        async Task<string> Mode(string uid) => Assert.Single(Assert.Single(await histories.TakeDeviceHistories(uid, 5)).RecordingModes).recordingMode;
        Assert.Equal("Continuous", await Mode("VSS01/cam_1"));
        Assert.Equal("Motion", await Mode("NVR01/cam_2"));
        Assert.Equal("Schedule", await Mode("RELAY01/cam_1"));
        // The root counts itself, the NVR and the relay server, and the five cameras below them.
        var stats = Assert.Single(await histories.TakeDeviceHistories("VSS01", 5)).DeviceStats;
        Assert.Equal((3, 3, 0), (stats.serverCount, stats.connectedServerCount, stats.disconnectedServerCount));
        Assert.Equal((5, 4, 1, 4), (stats.deviceCount, stats.connectedDeviceCount, stats.disconnectedDeviceCount, stats.recordingDeviceCount));
        // The one disconnected device of the five is VSS01/cam_2: it has a last-online time but no
        // health-check time.
        var states = host.Storage.Get<IDeviceConnectionStateService>();
        Assert.NotNull(states.GetTimestamps("NVR01/cam_1").HealthCheckTime);
        var offline = states.GetTimestamps("VSS01/cam_2");
        Assert.Null(offline.HealthCheckTime);
        Assert.NotNull(offline.LastOnlineTime);
    }

    [Fact]
    public async Task DisconnectedCamera_IsMailedOnce()
    {
        await using var host = await ServerHost.StartAsync();
        using var service = host.Create<VSSHostedService>();
        // ConnectStatus true turns on connection-status mail; without it no .eml would be written.
        await host.Storage.Get<ISettingRepository>().UpdateNotifySetting(new NotifySetting
        {
            Sender = "hm@example.com", Recipient = "ops@example.com", CCRecipient = "", ConnectStatus = true
        });
        var mails = Path.GetDirectoryName(host.StandIn.DataFile)!;

        // The first pass sees cam_1 connected; the two passes after the edit both see it
        // disconnected.
        await Pass(host, service);
        host.StandIn.Edit(data => VssStandIn.Node(data, "VSS01/cam_1")["connected"] = false);
        await Pass(host, service);
        await Pass(host, service);

        // Assert.Single proves that the second disconnected pass sends no further mail.
        Assert.Contains("Lobby", File.ReadAllText(Assert.Single(Directory.GetFiles(mails, "*.eml"))));
        // The last-online time set while cam_1 was connected survives its disconnection.
        Assert.NotNull(host.Storage.Get<IDeviceConnectionStateService>().GetTimestamps("VSS01/cam_1").LastOnlineTime);
    }
}
