using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Services;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;
using Newtonsoft.Json.Linq;

namespace HealthMonitor.Tests.Reports;

public class ReportServiceTests
{
    /// <summary>
    /// The relative window leaves StartTime empty; QueryDeviceHistories fills it in, as the NVR
    /// check asserts.
    /// </summary>
    private static ReportExploreFilter Filter(ReportDataType type) => new()
    {
        dataType = type,
        timeFilter = new ExploreTimeFilter { TimeFilterType = ReportTimeFilterType.Relative, RelativeValue = ReportTimeRelativeUnitType.ThirtyMinute }
    };

    [Fact]
    public async Task ServerNvrAndDeviceReports_QueryTheStoredTree_AndWriteTheirCsv()
    {
        await using var host = await ReportHost.StartAsync();
        var vss = host.Get<IVSSService>();
        var server = host.Get<IConfigManager>().server;
        var histories = host.Get<IDeviceHistoryRepository>();
        // Two passes of the VSS job, five and two minutes ago; the NVR answered only in the first.
        var (t1, t2) = (DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.AddMinutes(-2).ToString("yyyy-MM-dd HH:mm:ss"));
        // First pass: the tree and recording modes are merged into DeviceHistory, and the NVR
        // reading is stored beside it.
        await histories.mergeHMDeviceTreeResp(await vss.GetLocalHMdeviceTree(server, false), await vss.GetRecordingModes(server));
        await host.Get<INVRHistoryRepository>().InsertNVRHistories(new NVRInfoHistory { nodeUID = "NVR01", respStats = new NVRRespStats { cpuUsage = new CpuUsage { usagePercentage = 37.456 } } });
        // Every row so far belongs to the first pass, so all of them take t1.
        host.Storage.Sql($"UPDATE DeviceHistory SET CreatedAt = '{t1}'; UPDATE NVRInfoHistory SET CreatedAt = '{t1}'");
        await histories.mergeHMDeviceTreeResp(await vss.GetLocalHMdeviceTree(server, false), await vss.GetRecordingModes(server));
        // Only rows newer than t1, those of the second pass, move to t2.
        host.Storage.Sql($"UPDATE DeviceHistory SET CreatedAt = '{t2}' WHERE CreatedAt > '{t1}'");

        var reports = host.Get<IReportService>();
        var devices = await reports.GetVSSDeviceFromLocal();
        // Dock's rootUID shows that devices carry the NVR they hang under.
        Assert.Equal("NVR01", devices.Single(x => x.name == "Dock").rootUID);

        var nvrFilter = Filter(ReportDataType.Server);
        nvrFilter.device = devices.Single(x => x.nodeUID == "NVR01");
        var nvrRows = await reports.QueryDeviceHistories(nvrFilter);
        // Rows come newest first: the second pass has no NVR reading and reads offline, while the
        // first reads online.
        Assert.Equal(new[] { false, true }, nvrRows.Select(x => x.nVRInfoHistory.isOnline));
        Assert.NotNull(nvrFilter.timeFilter.StartTime);
        var nvrCsv = File.ReadAllLines(await reports.GenerateDeviceReport(nvrRows, ReportDataType.NVR));
        Assert.StartsWith("Time,Status,Name,Model name,IP,Version,", nvrCsv[0]);
        Assert.Equal(3, nvrCsv.Length);
        Assert.Contains("Warehouse NVR,ND-400", nvrCsv[2]);
        // The CPU value 37.456 is written rounded to 37.46, and the offline row shows 0.
        Assert.Contains(",ONLINE,37.46,", nvrCsv[2]);
        Assert.Contains(",OFFLINE,0,", nvrCsv[1]);

        var relayFilter = Filter(ReportDataType.Server);
        relayFilter.device = devices.Single(x => x.nodeUID == "RELAY01");
        var serverCsv = File.ReadAllLines(await reports.GenerateDeviceReport(await reports.QueryDeviceHistories(relayFilter), ReportDataType.Server));
        Assert.StartsWith("Time,Status,Name,Model name,IP,port,Version,", serverCsv[0]);
        Assert.Equal(3, serverCsv.Length);
        // The CSV writes t2 with slashes in place of dashes, and the newest row is first.
        Assert.Contains($"{t2.Replace('-', '/')},ONLINE,Branch VSS,", serverCsv[1]);

        var deviceFilter = Filter(ReportDataType.Device);
        deviceFilter.selectedDevices = devices.Where(x => x.rootUID == "VSS01").ToList();
        // Only the offline rows of VSS01's devices are kept, and Parking shows once per pass.
        deviceFilter.healthType = ReportDataHealthType.OFFLINE;
        var deviceRows = await reports.QueryDeviceHistories(deviceFilter);
        Assert.Equal(new[] { "Parking", "Parking" }, deviceRows.Select(x => x.name));
        var deviceCsv = File.ReadAllLines(await reports.GenerateDeviceReport(deviceRows, ReportDataType.Device));
        Assert.Equal("Time,Name,Model name,Status,IP,port,Recording,Recording Modes", deviceCsv[0]);
        Assert.StartsWith($"{t2.Replace('-', '/')},Parking,SD-300,OFFLINE,", deviceCsv[1]);

        // An absolute window from two days to one day ago contains neither pass.
        deviceFilter.timeFilter = new ExploreTimeFilter { TimeFilterType = ReportTimeFilterType.Absolute, StartTime = DateTime.Now.AddDays(-2), EndTime = DateTime.Now.AddDays(-1) };
        Assert.Empty(await reports.QueryDeviceHistories(deviceFilter));
    }

    [Fact]
    public async Task SystemAndPoEReports_QueryTheirHistory_AndWriteTheirCsv()
    {
        await using var host = await ReportHost.StartAsync();
        var disk = new HDD { Model = "WD Red", Serial = "S1", IsOK = true, DriverLetters = { "D:" } };
        await host.Get<ISystemInfoHistoryRepository>().InsertSystemInfoHistories(new List<SystemInfoHistory>
        {
            new() { SystemInfoType = SystemInfoType.CPU, Name = "CPU", Value = "42.5%" },
            new() { SystemInfoType = SystemInfoType.S_M_A_R_T, Name = disk.Model, Value = "True", Content = JObject.FromObject(disk) }
        });
        var poe = new PoESwitch { Name = "Core", Ip = "127.0.0.1", Port = 8080, Mac = "00:11:22:33:44:55", Username = "admin", Password = "pw", PoEType = PoEType.Lite };
        var poeRepository = host.Get<IPoERepository>();
        await poeRepository.InsertPoESwitch(poe);
        // One switch gets two readings: one online with CPU and RAM text, and one marked offline
        // that the ONLINE filter below leaves out.
        await poeRepository.InsertPoEHistories(new PoEInfoHistory { PoESwitchId = poe.Id, informationHistory = new PoEInformationHistory { cpu_load = "12 %", ram = new Ram { free = "100", total = "512" } } });
        await poeRepository.InsertPoEHistories(new PoEInfoHistory { PoESwitchId = poe.Id, isOnline = false });

        var reports = host.Get<IReportService>();
        // The page offers SystemInfo and OS, the names of CPU and S.M.A.R.T.
        var cpuFilter = Filter(ReportDataType.System);
        cpuFilter.systemInfoType = SystemInfoType.SystemInfo;
        var cpuCsv = File.ReadAllLines(await reports.GenerateSystemInfoReport(await reports.QuerySystemInfoHistories(cpuFilter), SystemInfoType.SystemInfo));
        // [20..] drops the varying time column; yyyy/MM/dd HH:mm:ss plus its comma is 20
        // characters.
        Assert.Equal(new[] { "Time,Status,Name,CPU usage", "Healthy,CPU,42.5%" }, new[] { cpuCsv[0], cpuCsv[1][20..] });

        var smartFilter = Filter(ReportDataType.System);
        smartFilter.systemInfoType = SystemInfoType.OS;
        var smartCsv = File.ReadAllLines(await reports.GenerateSystemInfoReport(await reports.QuerySystemInfoHistories(smartFilter), SystemInfoType.OS));
        // S.M.A.R.T. rows are requested with SystemInfoType.OS, and the disk's letters follow its
        // model.
        Assert.Equal(new[] { "Time,Status,Name,Driver Letters,S.M.A.R.T.", "Healthy,WD Red,D:," }, new[] { smartCsv[0], smartCsv[1][20..] });

        var poeFilter = Filter(ReportDataType.PoESwitch);
        poeFilter.switchDevice = Assert.Single(await reports.GetPoESwitch());
        poeFilter.healthType = ReportDataHealthType.ONLINE;
        var poeCsv = File.ReadAllLines(await reports.GeneratePoESwitchReport(await reports.QueryPoESwitchHistories(poeFilter)));
        Assert.Equal("Time,Status,Memory usage,CPU usage,Power usage,Total current used,Status on device", poeCsv[0]);
        // Memory is written as free and total, and values the reading lacks as --.
        Assert.Equal("ONLINE,Free : 100 /Total : 512,12 %,--,--,", Assert.Single(poeCsv.Skip(1))[20..]);
    }
}
