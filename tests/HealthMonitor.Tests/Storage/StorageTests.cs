/*
 * Checks the SQLite-backed local storage repositories: device, NVR, PoE switch, notification,
 * setting, system-info and system-event histories, plus maintenance and schema creation. Each test
 * resolves a repository through _host.Get, writes through it, then reads back through the
 * repository or inspects tables directly with _host.Sql. Handlers hooked on IStorageService events
 * confirm that inserts raise them with the saved values. Two tests open another host on a database
 * path to check first-run schema creation and that data survives a restart.
 */
using HealthMonitor.LocalStorage;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.LocalStorage.Service;
using HealthMonitor.Server.Components.LocalSystem;
using HealthMonitor.Server.Components.Report.Table.Detail;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.Data.Models;
using Microsoft.Extensions.Configuration;
using MudBlazor;
using Newtonsoft.Json.Linq;

namespace HealthMonitor.Tests.Storage;

/// <summary>
/// xUnit builds a new instance per test and disposes it afterwards, so each test gets its own
/// StorageHost and database.
/// </summary>
public class StorageTests : IDisposable
{
    private readonly StorageHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Four nodes: server SRV with a direct camera, and NVR1 holding its own camera; camConnected
    /// changes only the direct camera's connected flag.
    /// </summary>
    public static HMdeviceTreeResp Tree(bool camConnected = true) => new()
    {
        nodeUID = "SRV", name = "Main", model = "VMS", ip = "127.0.0.1", port = 3454, connected = true,
        children = new List<VSSDevice>
        {
            new() { nodeUID = "SRV/cam_1", name = "Door", model = "IB9387", connected = camConnected, isRecording = "true", mac = "aa:bb" },
            new()
            {
                nodeUID = "NVR1", name = "Yard NVR", model = "ND9441P", connected = true,
                children = new List<VSSDevice> { new() { nodeUID = "NVR1/cam_1", name = "Gate", model = "FE9180", connected = true } }
            }
        }
    };

    [Fact]
    public async Task DeviceHistory_MergesTree_AndReadsBack()
    {
        var repository = _host.Get<IDeviceHistoryRepository>();
        var modes = new List<RecordingMode> { new() { nodeId = "SRV", recordingMode = "CONTINUOUS" }, new() { nodeId = "SRV/cam_1", recordingMode = "EVENT" } };

        var stored = await repository.mergeHMDeviceTreeResp(Tree(), modes);

        // Merging flattens the tree into one row per node, each parent before its children: SRV,
        // SRV/cam_1, NVR1, NVR1/cam_1.
        Assert.Equal(new[] { "SRV", "SRV/cam_1", "NVR1", "NVR1/cam_1" }, stored.Select(x => x.nodeUID));
        var root = Assert.Single(await repository.GetDeviceHistories(new VSSDevice { nodeUID = "SRV" }));
        Assert.Equal("CONTINUOUS", Assert.Single(root.RecordingModes).recordingMode);
        // TakeDeviceHistories returns at most 5 rows for the node; only one exists, with an
        // assigned Id and a CreatedAt stamped at insert.
        var camera = Assert.Single(await repository.TakeDeviceHistories("SRV/cam_1", 5));
        Assert.True(camera.Id > 0 && camera.CreatedAt > DateTime.Now.AddMinutes(-1));
        // The mac given in the tree (aa:bb) is not kept in the history row.
        Assert.Null(camera.mac);
        // Two nodes queried from an hour ago give one row each, while a window ending an hour ago
        // excludes the rows just written.
        Assert.Equal(2, (await repository.GetDevicesHistoriesByTimeRange(
            new List<VSSDevice> { new() { nodeUID = "SRV" }, new() { nodeUID = "NVR1/cam_1" } }, DateTime.Now.AddHours(-1))).Count);
        Assert.Empty(await repository.GetDeviceHistoriesByTimeRange("SRV", DateTime.Now.AddHours(-2), DateTime.Now.AddHours(-1)));

        var devices = await repository.GetDeviceUIDAndNameList();
        // The device list marks the NVR node as isLinuxNVR and sets the nested camera's rootUID to
        // the NVR it sits under.
        Assert.True(devices.Single(x => x.nodeUID == "NVR1").isLinuxNVR);
        Assert.Equal("NVR1", devices.Single(x => x.nodeUID == "NVR1/cam_1").rootUID);
    }

    [Fact]
    public async Task NVRHistory_StoresStatsAsJson_NewestFirst()
    {
        var repository = _host.Get<INVRHistoryRepository>();
        var nvr = new VSSDevice { nodeUID = "NVR1" };
        await repository.InsertNVRHistories(new NVRInfoHistory { nodeUID = "NVR1", isOnline = false });
        await repository.InsertNVRHistories(new NVRInfoHistory { nodeUID = "NVR1", respStats = new NVRRespStats { cyberSecurity = new CyberSecurity { tcpSessions = 7 } } });
        await repository.InsertNVRHistories(new NVRInfoHistory { nodeUID = "NVR2" });

        // With a take count of 1 the newest NVR1 row comes back, and its nested respStats survive
        // the JSON round trip (tcpSessions 7).
        var last = await repository.TakeNVRHistories(nvr, 1);
        Assert.Equal(7, Assert.Single(last).respStats.cyberSecurity.tcpSessions);
        // The range query is per node, so both NVR1 rows match and the NVR2 row does not; the UID
        // list holds each node once.
        Assert.Equal(2, (await repository.GetNVRHistoriesByTimeRange(nvr, DateTime.Now.AddMinutes(-1))).Count);
        Assert.Equal(new[] { "NVR1", "NVR2" }, (await repository.GetNVRHistoriesDeviceUIDList()).OrderBy(x => x));
    }

    [Fact]
    public async Task PoESwitch_AddEditDelete_WithEncryptedCredentials_AndHistory()
    {
        var repository = _host.Get<IPoERepository>();
        var poe = new PoESwitch { Name = "Core", Ip = "127.0.0.1", Port = 8080, Mac = "00:11:22:33:44:55", Username = "admin", Password = "s3cret:x", PoEType = PoEType.Lite };
        await repository.InsertPoESwitch(poe);
        Assert.True(poe.Id > 0);
        // The password is stored encrypted in the Ticket column, so the raw column lacks the plain
        // text, while the repository returns it decrypted.
        Assert.DoesNotContain("s3cret", (string)_host.Sql("SELECT Ticket FROM PoESwitch"));
        Assert.Equal("s3cret:x", Assert.Single(await repository.GetAllPoESwitchDevice()).Password);
        // The PoE type is persisted as an integer, and Lite is stored as 2.
        Assert.Equal(2, Convert.ToInt32(_host.Sql("SELECT PoETypeInt FROM PoESwitch")));

        poe.Name = "Core 2";
        poe.Password = "other";
        await repository.UpdatePoESwitch(poe);
        var read = await repository.QueryPoESwitch(poe.Id);
        Assert.Equal(("Core 2", "other"), (read.Name, read.Password));
        // Validation fails when a different Id already uses the name.
        Assert.False(await repository.VaildPoESwitchName(new PoESwitch { Name = "Core 2", Id = poe.Id + 1 }));
        // Updating an Id that does not exist (999) must complete without throwing.
        await repository.UpdatePoESwitch(new PoESwitch { Id = 999, Name = "ghost", Mac = "x", Username = "u", Password = "p" });

        // With no history yet, a default entry is returned that reports offline.
        Assert.False((await repository.TakeLastorDefaultHistory(poe)).isOnline);
        await repository.InsertPoEHistories(new PoEInfoHistory { PoESwitchId = poe.Id, TableDevices = new List<PoETableDevice> { new() } });
        Assert.Single((await repository.TakeLastorDefaultHistory(poe)).TableDevices);

        // Passing true removes the switch together with its history rows.
        Assert.True(await repository.ClearPoEDeviceAndHistory(poe, true));
        Assert.Empty(await repository.GetAllPoESwitchDevice());
        Assert.Empty(await repository.GetPoEHistories(poe));
    }

    [Fact]
    public async Task NotifySettings_AndHistory()
    {
        var repository = _host.Get<ISettingRepository>();
        Assert.Equal("", (await repository.GetNotifySetting()).Recipient);
        await repository.updateSMTPSetting(new SMTPSetting { Sender = "hm@example.com", Recipient = "ops@example.com", CCRecipient = "" });
        await repository.updateAlertSetting(new AlertSetting { CPUStatus = true, LoginStatus = true });
        var setting = await repository.GetNotifySetting();
        // The SMTP and alert updates write separate parts of one notify setting; a flag left unset
        // in AlertSetting, such as SMARTStatus, reads back false.
        Assert.Equal(("ops@example.com", true, true, false), (setting.Recipient, setting.CPUStatus, setting.LoginStatus, setting.SMARTStatus));

        setting.DailyReportEnabled = true;
        setting.DailyReportHours = "7,19";
        await repository.UpdateNotifySetting(setting);
        var saved = await repository.GetNotifySetting();
        Assert.Equal((true, "7,19"), (saved.DailyReportEnabled, saved.DailyReportHours));
        Assert.NotNull(saved.UpdatedAt);

        NotifyHistory created = null;
        // The created event receives the saved history with CreatedAt already filled in.
        _host.Get<IStorageService>().AsyncNotifyHistoryCreated += h => { created = h; return Task.CompletedTask; };
        await repository.InsertNotifyHistory(new NotifyHistory { EventType = EventType.LoginFail, EventKey = "42", HealthStatus = HealthStatus.Error, Content = new JObject { ["a"] = 1 } });
        Assert.True(created.CreatedAt > DateTime.Now.AddMinutes(-1));
        // A row inserted as LoginFail is found by a LocalVSSLoginError query on the same key,
        // while RecordingError matches nothing; the JObject content reads back intact.
        var found = Assert.Single(await repository.GetNotifyHistories(EventType.LocalVSSLoginError, "42", DateTime.Now.AddHours(-1)));
        Assert.Equal(1, (int)found.Content["a"]);
        Assert.Empty(await repository.GetNotifyHistories(EventType.RecordingError, "42", DateTime.Now.AddHours(-1)));
    }

    [Fact]
    public async Task StatusConfiguration_DefaultsThenStoredUpdate()
    {
        var repository = _host.Get<ISettingRepository>();
        // With no stored row, defaults apply: a CPU threshold of 90 and a session minimum of 1000.
        Assert.Equal((90, 1000), ((await repository.GetStatusConfiguration()).CPUAlertThreshold, (await repository.GetStatusConfiguration()).NetworkSessionDefaultMin));
        Assert.Equal(500, (await repository.UpdateNetworkSessionDefaultMin(500)).NetworkSessionDefaultMin);
        await repository.UpdateNetworkSessionDefaultMin(600);
        var stored = await repository.GetStatusConfiguration();
        Assert.Equal((600, 90), (stored.NetworkSessionDefaultMin, stored.CPUAlertThreshold));
        // Repeated updates rewrite the single StatusConfiguration row rather than adding rows.
        Assert.Equal(1L, _host.Sql("SELECT COUNT(*) FROM StatusConfiguration"));
    }

    [Fact]
    public async Task SystemInfoHistory_CpuAndSmart_ReadBackWithDisk()
    {
        var repository = _host.Get<ISystemInfoHistoryRepository>();
        // The attribute is placed both in Attributes, keyed by id, and in smartList.
        var disk = new HDD { Model = "WDC", IsOK = true, DriverLetters = { "/" } };
        disk.Attributes = new Dictionary<int, Smart> { { 5, new Smart(5, "Reallocated sector count") { Current = 100, Data = 3, IsOK = true } } };
        disk.smartList.Add(disk.Attributes[5]);
        await repository.InsertSystemInfoHistories(new List<SystemInfoHistory>
        {
            new() { SystemInfoType = SystemInfoType.CPU, Name = "CPU", Value = "12%", HealthStatus = HealthStatus.Healthy },
            new() { SystemInfoType = SystemInfoType.S_M_A_R_T, Name = "WDC", Value = "True", Content = JObject.FromObject(disk), NotifyStatus = NotifyStatus.Unread }
        });

        // A null end leaves the range open; the row saved as S_M_A_R_T is then found by querying
        // SMART.
        var cpu = Assert.Single(await repository.GetSystemInfoHistoriesByTimeRange(SystemInfoType.CPU, DateTime.Now.AddMinutes(-1), null));
        Assert.Equal("12%", cpu.Value);
        var smart = Assert.Single(await repository.GetSystemInfoHistoriesByTimeRange(SystemInfoType.SMART, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)));
        Assert.Equal(new[] { "/" }, smart.hddContent.DriverLetters);
        Assert.Equal(3, Assert.Single(smart.hddContent.Attributes).Value.Data);
        // The content deserializes back into hddContent; with the attribute passing but raw Data
        // of 3, the disk reads as Warning.
        Assert.Equal(HealthStatus.Warning, smart.hddContent.healthStatus);
        // smartDisk is a JSON string, so the raw Data value is cut out between "Data": and the
        // next comma.
        Assert.Equal("3", new SMARTDiskInfoHistory(smart).smartDisk.Split("\"Data\":")[1].Split(',')[0]);

        // The same attribute failing: the disk is critical and the attribute red wherever it shows.
        disk.Attributes[5].IsOK = false;
        Assert.Equal(HealthStatus.Critical, disk.healthStatus);
        Assert.Equal(Color.Error, new SMARTAttributeDetail().getColor(disk.Attributes[5]));
        Assert.Equal(Color.Error, new DiskSMARTInfoComponent().getColor(disk.Attributes[5]));
    }

    [Fact]
    public async Task DMSetup_FirstStart_MakesTheSchemaItsRepositoriesWrite()
    {
        var dbPath = Directory.CreateTempSubdirectory().FullName;
        // Server:DBPath points the context at a temporary directory, where the database file
        // appears under a DM Health Monitoring subfolder.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Server:DBPath"] = dbPath }).Build();
        using var host = new StorageHost(dbPath, services => services.AddLocalDMContextSetup(config));
        // The first write succeeds on an empty directory only if setup created the tables the
        // repositories use.
        await host.Get<ISettingRepository>().UpdateNetworkSessionDefaultMin(600);
        Assert.True(File.Exists(Path.Combine(dbPath, "DM Health Monitoring", "HistoryStorage.db")));
        Assert.Equal(600, (await host.Get<ISettingRepository>().GetStatusConfiguration()).NetworkSessionDefaultMin);
    }

    [Fact]
    public async Task SystemEvents_RaiseCreated_AndQuery()
    {
        var repository = _host.Get<ISystemEventRepository>();
        SystemEvent raised = null;
        _host.Get<IStorageService>().AsyncNotifySystemEventCreated += e => { raised = e; return Task.CompletedTask; };
        await repository.InsertSystemEvent(new SystemEvent { nodeUID = "SRV/cam_1", Type = "CAMERA_OFFLINE", DeviceType = "CAMERA" });
        await repository.InsertSystemEvents(new List<SystemEvent> { new() { nodeUID = "NVR1", Type = "SERVER_LOGIN_FAILED" } });

        // The created event fires for batch inserts too, and holds the last saved event, NVR1,
        // with its Id assigned.
        Assert.Equal("NVR1", raised.nodeUID);
        Assert.True(raised.Id > 0);
        Assert.Equal(2, (await repository.GetAllSystemEvents(DateTime.Now.AddMinutes(-1))).Count);
        Assert.Equal("CAMERA_OFFLINE", Assert.Single(await repository.GetSystemEvents("SRV/cam_1", DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1))).Type);
    }

    [Fact]
    public async Task Maintenance_DeletesOldRows_Vacuums_AndReadsSize()
    {
        await _host.Get<IDeviceHistoryRepository>().mergeHMDeviceTreeResp(Tree(), new List<RecordingMode>());
        await _host.Get<ISystemEventRepository>().InsertSystemEvent(new SystemEvent { nodeUID = "SRV" });
        // Backdating the SRV device row and every system event puts them outside the retention of
        // 30 passed next.
        _host.Sql("UPDATE DeviceHistory SET CreatedAt = '2000-01-01 00:00:00' WHERE nodeUID = 'SRV'; UPDATE SystemEvent SET CreatedAt = '2000-01-01 00:00:00'");

        var management = _host.Get<IManagementRepository>();
        Assert.True(await management.PerformDatabaseMaintenance(30));
        // Of the four device rows only SRV was old, leaving 3; a freelist_count of 0 shows the
        // file was vacuumed after the deletes.
        Assert.Equal(3L, _host.Sql("SELECT COUNT(*) FROM DeviceHistory"));
        Assert.Equal(0L, _host.Sql("SELECT COUNT(*) FROM SystemEvent"));
        Assert.Equal(0L, _host.Sql("PRAGMA freelist_count"));
        // The reported size equals page_count times page_size.
        Assert.Equal((long)_host.Sql("PRAGMA page_count") * (long)_host.Sql("PRAGMA page_size"), await management.GetDatabaseSize());
    }

    [Fact]
    public async Task SecondStart_OnSameFile_KeepsDataAndTables()
    {
        await _host.Get<ISystemEventRepository>().InsertSystemEvent(new SystemEvent { nodeUID = "SRV" });
        // A second host on the same file keeps the schema and the rows: the earlier event is still
        // there and nine user tables exist.
        using var again = new StorageHost(_host.DbPath);
        Assert.Single(await again.Get<ISystemEventRepository>().GetAllSystemEvents(DateTime.Now.AddMinutes(-1)));
        Assert.Equal(9L, again.Sql("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'"));
    }
}
