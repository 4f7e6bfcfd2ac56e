/*
 * Reads the device tree, disks, recording modes and SMTP servers from VssStandIn through
 * VSSService. Counts and filters are checked against its data. With the cache flag true, a call
 * returns the instance kept by the last fresh read. With it false, the server is read again and
 * the cache is refreshed. Edits to the data file and a wrong account show how a fresh tree differs
 * from the cached one.
 */
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;

namespace HealthMonitor.Tests.VSS;

public class VSSServiceTests
{
    [Fact]
    public async Task Tree_Stats_Filters_FromTheServer()
    {
        await using var standIn = await VssStandIn.StartAsync();
        var vss = standIn.Services.GetRequiredService<IVSSService>();

        var tree = await vss.GetLocalHMdeviceTree(standIn.Server, true);
        Assert.Equal("VSS01", tree.nodeUID);
        // With the cache flag true, the cached tree instance itself is returned, not a new read.
        Assert.Same(tree, await vss.GetLocalHMdeviceTree(standIn.Server, true));

        var stats = await vss.GetStats(tree);
        // The three servers are VSS01, NVR01 and RELAY01, all connected. Of the five devices, one
        // is offline and four record.
        Assert.Equal((3, 3, 0), (stats.serverCount, stats.connectedServerCount, stats.disconnectedServerCount));
        Assert.Equal((5, 4, 1, 4), (stats.deviceCount, stats.connectedDeviceCount, stats.disconnectedDeviceCount, stats.recordingDeviceCount));
        // NVR01's own subtree counts one server and its two cameras.
        var nvr = await vss.QueryVSSDeviceFromCache("NVR01");
        Assert.Equal((1, 2), ((await vss.GetStats(nvr)).serverCount, (await vss.GetStats(nvr)).deviceCount));

        // The server filter lists the root before its child servers.
        Assert.Equal(new[] { "VSS01", "NVR01", "RELAY01" }, vss.FilterDevices(tree, VSSDeviceType.Server).Select(x => x.nodeUID));
        var offline = await vss.FilterDeviceByType(vss.FilterDevices(tree, VSSDeviceType.Camera), DeviceFilterType.Offline);
        // The filter fills in the root UID and name, so the offline camera reports the Local VSS
        // root it sits under.
        Assert.Equal(("VSS01/cam_2", "VSS01", "Local VSS"), (Assert.Single(offline).nodeUID, offline[0].rootUID, offline[0].rootName));
        var recording = await vss.FilterDeviceByType(vss.FilterDevices(tree, VSSDeviceType.Device), DeviceFilterType.Recording);
        Assert.Equal(4, recording.Count);
        // The None filter keeps the whole list, so all five devices come back.
        Assert.Equal(5, (await vss.FilterDeviceByType(vss.FilterDevices(tree, VSSDeviceType.Cameras), DeviceFilterType.None)).Count);
    }

    [Fact]
    public async Task Disks_RecordingModes_SmtpServers_FromTheServer()
    {
        await using var standIn = await VssStandIn.StartAsync();
        var vss = standIn.Services.GetRequiredService<IVSSService>();

        var disks = await vss.GetLocalServerHDDInfos(standIn.Server, false);
        Assert.Equal(new[] { "1", "2" }, disks.Select(x => x.recordingGroup));
        Assert.Equal("D:", disks[0].volumeList[0].driveLetter);
        // Cache flag true returns the same list instance that was read just before.
        Assert.Same(disks, await vss.GetLocalServerHDDInfos(standIn.Server, true));

        Assert.Equal(new[] { "VSS01/cam_1", "VSS01/cam_2" }, (await vss.GetRecordingModes(standIn.Server)).Select(x => x.nodeId));
        // The relay's mode is read by relay UID and names the camera without a server prefix.
        var relay = Assert.Single(await vss.GetRelayRecordingMode(standIn.Server, "RELAY01"));
        Assert.Equal(("cam_1", "Schedule"), (relay.nodeId, relay.recordingMode));

        var smtp = Assert.Single(await vss.GetSMTPServers(standIn.Server));
        // The VSS server's SMTP entry points at VssStandIn's own SMTP port.
        Assert.Equal(("127.0.0.1", standIn.SmtpPort), (smtp.ip, smtp.port));
    }

    /// <summary>
    /// VSSHostedService compares the cached tree with a fresh one: the fresh read must show an
    /// edit of the server's data while the cached one keeps the earlier state.
    /// </summary>
    [Fact]
    public async Task CameraTakenOffline_ShowsInFreshTree_NotInCachedOne()
    {
        await using var standIn = await VssStandIn.StartAsync();
        var vss = standIn.Services.GetRequiredService<IVSSService>();
        var old = await vss.GetLocalHMdeviceTree(standIn.Server, false);

        // Marks the NVR's second camera offline in the data file that VssStandIn serves.
        standIn.Edit(data => VssStandIn.Node(data, "NVR01/cam_2")["connected"] = false);

        // The cached read still shows the camera connected, since it holds the tree read before
        // the edit.
        Assert.True((await vss.GetLocalHMdeviceTree(standIn.Server, true)).children.Single(x => x.nodeUID == "NVR01").children[1].connected);
        // A fresh read gives a new tree and refreshes the cache. The cache lookup now sees the
        // camera offline, and with VSS01/cam_2 that makes two disconnected devices.
        var fresh = await vss.GetLocalHMdeviceTree(standIn.Server, false);
        Assert.NotSame(old, fresh);
        Assert.False((await vss.QueryVSSDeviceFromCache("NVR01/cam_2")).connected);
        Assert.Equal(2, (await vss.GetStats(fresh)).disconnectedDeviceCount);
    }

    [Fact]
    public async Task WrongAccount_IsRefused_TreeShowsServerDown()
    {
        await using var standIn = await VssStandIn.StartAsync();
        var vss = standIn.Services.GetRequiredService<IVSSService>();
        var plugin = standIn.Services.GetRequiredService<IVSSPluginService>();
        // Server builds a new object on each get, so changing this one's password leaves
        // standIn.Server with the right account.
        var wrong = standIn.Server;
        wrong.password = "wrong";

        Assert.True((await vss.GetLocalHMdeviceTree(standIn.Server, false)).connected);
        // A refused login still gives a root named VSS01, but it is marked disconnected and has no
        // children.
        var tree = await vss.GetLocalHMdeviceTree(wrong, false);
        Assert.False(tree.connected);
        Assert.Empty(tree.children);
        Assert.Equal("VSS01", tree.nodeUID);
        Assert.Empty(await vss.GetSMTPServers(wrong));

        // The plugin socket does not open for a wrong account, and the device ID comes back empty.
        await plugin.ConnectAsync(wrong);
        Assert.NotEqual(System.Net.WebSockets.WebSocketState.Open, await plugin.GetWebSocketState());
        Assert.Equal("", await plugin.GetVortexDeviceID());
    }
}
