using System.Text.Json.Nodes;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.DependencyInjection;
using HealthMonitor.Server.Job;
using HealthMonitor.Tests.Shared;
using HealthMonitor.Tests.Storage;
using HealthMonitor.Tests.VSS;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;

namespace HealthMonitor.Tests.NVR;

public class NVRDeviceMonitorJobTests
{
    /// <summary>
    /// The stand-in, plus NVR02: an NVR of the tree that nothing answers for, and the job with the
    /// program's services over a temp storage.
    /// </summary>
    private static async Task<(VssStandIn, StorageHost, NVRDeviceMonitorJob)> Start()
    {
        var vss = await VssStandIn.StartAsync();
        vss.Edit(data =>
        {
            // DeepClone gives NVR02 its own node. A JsonNode that already has a parent cannot be
            // added under a second one.
            var nvr = VssStandIn.Node(data, "NVR01").DeepClone();
            nvr["nodeUID"] = "NVR02";
            nvr["port"] = SMTPHelperTests.FreePort();
            // The children are emptied so that NVR02 brings no copies of NVR01's devices into the
            // tree.
            nvr["children"] = new JsonArray();
            data["tree"]!["children"]!.AsArray().Add(nvr);
        });
        var host = new StorageHost(configure: services => services.AddHealthMonitorServices(), settings: new Dictionary<string, string>
        {
            ["VMS:port"] = vss.Port.ToString(), ["VMS:UserName"] = "hm", ["VMS:Ticket"] = "cLNY5LS3x+aeElFE3ffREA=="
        });
        // ActivatorUtilities fills the job's constructor parameters from host.Provider.
        return (vss, host, ActivatorUtilities.CreateInstance<NVRDeviceMonitorJob>(host.Provider));
    }

    [Fact]
    public async Task EachRun_StoresARowPerNvr_OfflineForOneThatDoesNotAnswer()
    {
        var (vss, host, job) = await Start();
        await using var _ = vss;
        using var __ = host;
        var repository = host.Get<INVRHistoryRepository>();

        await job.Execute(null);
        var rows = await repository.GetAllNVRHistoriesByTimeRange(DateTime.Now.AddMinutes(-5));
        // Rows are sorted by nodeUID so the expected pairs compare in a fixed order. NVR02 answers
        // nothing and is stored offline.
        Assert.Equal(new[] { ("NVR01", true), ("NVR02", false) }, rows.OrderBy(x => x.nodeUID).Select(x => (x.nodeUID, x.isOnline)));
        // Exactly one row is online, and its stats carry the 23.5 reported for NVR01.
        Assert.Equal(23.5, rows.Single(x => x.isOnline).respStats.cpuUsage.usagePercentage);

        // NVR01 stops answering after a good run; the tree is read again as VSSHostedService does.
        vss.Edit(data => VssStandIn.Node(data, "NVR01")["port"] = SMTPHelperTests.FreePort());
        // The tree is read again before the next run, so that run sees NVR01's moved port.
        await host.Get<IVSSService>().GetLocalHMdeviceTree(host.Get<IConfigManager>().server, false);
        await job.Execute(null);
        rows = await repository.GetAllNVRHistoriesByTimeRange(DateTime.Now.AddMinutes(-5));
        // Sorted by Id, NVR01's rows are the earlier online one followed by the new offline one.
        Assert.Equal(new[] { true, false }, rows.Where(x => x.nodeUID == "NVR01").OrderBy(x => x.Id).Select(x => x.isOnline));
    }

    [Fact]
    public async Task RaisedPasswordErrors_GiveOneEventNotifyRowAndMail()
    {
        var (vss, host, job) = await Start();
        await using var _ = vss;
        using var __ = host;
        await host.Get<ISettingRepository>().UpdateNotifySetting(new NotifySetting { Sender = "hm@example.com", Recipient = "ops@example.com", LoginStatus = true });
        var mails = Path.GetDirectoryName(vss.DataFile)!;

        // One run before the error is raised and two after it; the assertions below expect one
        // event from the two later runs, not two.
        await job.Execute(null);
        (await vss.PostAsync(vss.NvrPort, "/standin/nvr/passwordError?kind=local")).EnsureSuccessStatusCode();
        await job.Execute(null);
        await job.Execute(null);

        // Assert.Single: two runs that both see the raised error still give only one system event.
        var systemEvent = Assert.Single(await host.Get<ISystemEventRepository>().GetAllSystemEvents(DateTime.Now.AddMinutes(-5)));
        // The description combines the station name with the client kind chosen by kind=local in
        // the request.
        Assert.Equal(("NVR01", "SERVER_LOGIN_FAILED", "StationName :Warehouse NVR, Client:NVR Local"), (systemEvent.nodeUID, systemEvent.Type, systemEvent.Description));
        Assert.Equal(EventType.LoginError, Assert.Single(await host.Get<ISettingRepository>().GetAllNotifyHistories(DateTime.Now.AddMinutes(-5))).EventType);
        Assert.Contains("NVR login failure", File.ReadAllText(Assert.Single(Directory.GetFiles(mails, "*.eml"))));
    }
}
