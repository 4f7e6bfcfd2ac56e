/*
 * Reads NVR01's security counters, health and channel statuses through NVRService from the NVR
 * port VssStandIn serves. It then folds the health result into stats. Each test starts its own
 * VssStandIn, so changes to the node or the counters stay within that test.
 */
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;

namespace HealthMonitor.Tests.VSS;

public class NVRServiceTests
{
    /// <summary>
    /// The tree is read fresh (cache flag false). The tuple hands the VssStandIn to the caller,
    /// which must dispose it.
    /// </summary>
    private static async Task<(VssStandIn, INVRService, VSSDevice)> Start()
    {
        var standIn = await VssStandIn.StartAsync();
        var tree = await standIn.Services.GetRequiredService<IVSSService>().GetLocalHMdeviceTree(standIn.Server, false);
        return (standIn, standIn.Services.GetRequiredService<INVRService>(), tree.children.Single(x => x.nodeUID == "NVR01"));
    }

    [Fact]
    public async Task ReadsHealth_Counters_Channels_FromTheNvr()
    {
        var (standIn, nvrService, nvr) = await Start();
        await using var _ = standIn;

        Assert.Equal(2, (await nvrService.GetCyberSecurity(nvr)).webPasswordErrors);
        var health = await nvrService.GetNVRHealth(nvr);
        Assert.Equal(23.5, health.cpuUsage.usagePercentage);
        Assert.Equal(new[] { "Continuous", "Motion" }, (await nvrService.GetChannelStatuses(nvr)).Select(x => x.recording.mode));

        // Stats are built from the health result alone: one channel under each recording mode, and
        // both channels under the single status Ready.
        var stats = await nvrService.GetNVRRespStats(health);
        Assert.Equal("NVR01", stats.nvrInfo.nvrUid);
        Assert.Equal(new[] { ("Continuous", 1), ("Motion", 1) }, stats.channelStats.recordingModeStats.Select(x => (x.key, x.value)));
        Assert.Equal(("Ready", 2), (stats.channelStats.recordingStatusStats.Single().key, stats.channelStats.recordingStatusStats.Single().value));

        // A changed password on the node makes the health read fail, and the service reports that
        // as null.
        nvr.password = "00";
        Assert.Null(await nvrService.GetNVRHealth(nvr));
    }

    /// <summary>
    /// NVRDeviceMonitorJob reads GetCyberSecurity, then GetNVRHealth, and raises an event when a
    /// counter of the second is higher.
    /// </summary>
    [Fact]
    public async Task RaisedPasswordErrorCounter_IsSeenOnce()
    {
        var (standIn, nvrService, nvr) = await Start();
        await using var _ = standIn;
        // The left operand runs first, so the cyber security read comes before the health read.
        async Task<bool> Run() => (await nvrService.GetCyberSecurity(nvr)).webPasswordErrors < (await nvrService.GetNVRHealth(nvr)).cyberSecurity.webPasswordErrors;

        Assert.False(await Run());
        (await standIn.PostAsync(standIn.NvrPort, "/standin/nvr/passwordError?kind=web")).EnsureSuccessStatusCode();
        // After the web password error counter is raised, the two reads differ once. The next run
        // finds them equal again, so one raise is reported one time.
        Assert.True(await Run());
        Assert.False(await Run());
    }
}
