/*
 * Checks the report mails through ReportHost. Each alert sender of IReportService must mail once
 * to the notify recipient and CC, under the fixed subject prefix, with its event text in the HTML.
 * NotifyEventJob must mail a stored login error once and skip a recording error whose alert is
 * off. DailyReportJob must mail only in a listed hour. DataCleanerJob must drop rows and dated log
 * folders older than their retention. Each test starts its own host, so mails and rows do not
 * carry between tests.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Job;
using HealthMonitor.Server.Services;
using HealthMonitor.Shared.Dto.SystemInfo;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HealthMonitor.Tests.Reports;

public class MailJobTests
{
    // A plugin event stored as VSSPLGHostedService stores it: the whole message, extra info as JSON text.
    private static NotifyHistory PluginEvent(EventType type, object extraInfo) => new()
    {
        EventType = type,
        HealthStatus = HealthStatus.Error,
        Content = JObject.FromObject(new VSSPLGEventMessage { Event = new VSSPLGEvent { EventType = type.ToString(), EventExtraInfo = JsonConvert.SerializeObject(extraInfo) } })
    };

    [Fact]
    public async Task EachAlertMail_GoesOnceToTheNotifyRecipients_WithItsEventText()
    {
        await using var host = await ReportHost.StartAsync();
        // Sets the sender, recipient and CC that the loop's last assertion expects for every
        // alert.
        await host.Notify(_ => { });
        var reports = host.Get<IReportService>();
        var nvr = (await host.Get<IVSSService>().GetLocalHMdeviceTree(host.Get<IConfigManager>().server, false)).children.Single(x => x.nodeUID == "NVR01");
        var loginError = PluginEvent(EventType.LoginFail, new VSSLoginFailExtraInfo { UserName = "guest", IP = "10.0.0.9", StationName = "Local VSS" });
        var recordingError = PluginEvent(EventType.RecordingError, new VSSRecordErrorExtraInfo { Name = "VSS01/cam_1", CameraName = "Lobby", Reason = "disk full" });
        var alerts = new (Func<Task<bool>> send, string subject, string text)[]
        {
            (() => reports.SendCPUAlertNotifyMail(new List<CPUStatus> { new() { Name = "CPU", Value = 97 } }), "CPU usage alert", "97%"),
            (() => reports.SendSmartDiskNotifyMail(new ServerHDDInfo { groupName = "Group A" }, new VolumeList { recordingPath = @"D:\Rec" },
                new HDD { Model = "WD Red", Serial = "S1", IsOK = false, DriverLetters = { "D:" } }), "S.M.A.R.T. disk alert", "WD Red (S1)"),
            (() => reports.SendNVRLoginNotifyMail(nvr, new CyberSecurity { localPasswordErrors = 1 }, new NvrHealthStatusResp { cyberSecurity = new CyberSecurity { localPasswordErrors = 3 } }),
                "NVR login failure", "1 -&gt; 3"),
            (() => reports.SendDeviceConnectedNotifyMail(new List<VSSDevice> { new() { name = "Parking", ip = "10.0.0.12", rootName = "Local VSS" } }), "Device disconnected", "Parking"),
            (() => reports.SendLocalVMSConnectedNotifyMail(), "Local VMS disconnected", $"127.0.0.1:{host.Vss.Port}"),
            (() => reports.SendLocalVSSLoginErrorNotifyMail(new List<NotifyHistory> { loginError }), "VSS login failure", "Login failed on Local VSS: user guest from 10.0.0.9"),
            (() => reports.SendLocalVSSRecordingErrorNotifyMail(new List<NotifyHistory> { recordingError }), "VSS recording error", "Recording error on Lobby: disk full"),
        };
        foreach (var (send, subject, text) in alerts)
        {
            // MailsOf compares the .eml files before and after, so each send must return true and
            // add exactly one file.
            var mail = Assert.Single(await host.MailsOf(async () => Assert.True(await send())));
            Assert.Equal("[Health Monitoring] " + subject, mail.Subject);
            Assert.Contains(text, mail.HtmlBody);
            // The mailboxes have no display names, so To and Cc print as bare addresses.
            Assert.Equal(("ops@example.com", "boss@example.com"), (mail.To.ToString(), mail.Cc.ToString()));
        }
    }

    [Fact]
    public async Task NotifyEventJob_MailsANewLoginErrorOnce_AndOnlyWhenItsAlertIsOn()
    {
        await using var host = await ReportHost.StartAsync();
        // Only the login alert is switched on; the recording error stored next is expected to send
        // nothing.
        await host.Notify(x => x.LoginStatus = true);
        // The job resolves its services from the storage host's provider; it is run here with a
        // null job context.
        var job = new NotifyEventJob(NullLogger<NotifyEventJob>.Instance, host.Storage.Provider);
        await host.Get<ISettingRepository>().InsertNotifyHistory(PluginEvent(EventType.LoginFail, new VSSLoginFailExtraInfo { UserName = "guest", IP = "10.0.0.9", StationName = "Local VSS" }));
        await host.Get<ISettingRepository>().InsertNotifyHistory(PluginEvent(EventType.RecordingError, new VSSRecordErrorExtraInfo { Name = "VSS01/cam_1", Reason = "disk full" }));

        // Two events stored, one mail expected: only the LoginFail event is sent.
        var mail = Assert.Single(await host.MailsOf(() => job.Execute(null)));
        Assert.Equal("[Health Monitoring] VSS login failure", mail.Subject);
        Assert.Contains("user guest from 10.0.0.9", mail.HtmlBody);

        // A minute on, at the job's next run, the same event is not mailed again.
        host.Storage.Sql("UPDATE NotifyHistory SET CreatedAt = datetime(CreatedAt, '-61 seconds')");
        Assert.Empty(await host.MailsOf(() => job.Execute(null)));
    }

    [Fact]
    public async Task DailyReportJob_SendsTheReportAtANamedHourOnly()
    {
        await using var host = await ReportHost.StartAsync();
        var job = new DailyReportJob(NullLogger<DailyReportJob>.Instance, host.Storage.Provider);
        var hour = DateTime.Now.Hour;
        // The next hour is named too, in case the clock turns while the job runs.
        await host.Notify(x => (x.DailyReportEnabled, x.DailyReportHours, x.DailyReportRecipient) = (true, $"{hour},{(hour + 1) % 24}", "daily@example.com"));
        var mail = Assert.Single(await host.MailsOf(() => job.Execute(null)));
        Assert.StartsWith("[Health Monitoring] Daily Status Report", mail.Subject);
        Assert.Equal("daily@example.com", mail.To.ToString());
        Assert.Contains("VSS Overview", mail.HtmlBody);

        // Twelve hours off, e.g. 3 becomes 15, so neither the current hour nor the next is listed
        // and no mail goes out.
        await host.Notify(x => x.DailyReportHours = $"{(hour + 12) % 24}");
        Assert.Empty(await host.MailsOf(() => job.Execute(null)));
    }

    [Fact]
    public async Task DataCleanerJob_RemovesOnlyRowsAndLogFoldersPastTheRetention()
    {
        // Retention is 30 days for rows and 7 for logs; the rows at 31 and 29 days and the folders
        // at 8 and 6 days each sit one day to either side.
        await using var host = await ReportHost.StartAsync(new Dictionary<string, string> { ["Server:DBBackupDays"] = "30", ["Server:LogBackupDays"] = "7" });
        var events = host.Get<ISystemEventRepository>();
        await events.InsertSystemEvent(new SystemEvent { nodeUID = "old", Type = "CAMERA_OFFLINE" });
        await events.InsertSystemEvent(new SystemEvent { nodeUID = "kept", Type = "CAMERA_OFFLINE" });
        // The rows are back-dated with SQL, using the same yyyy-MM-dd HH:mm:ss text the column is
        // compared in.
        host.Storage.Sql($"UPDATE SystemEvent SET CreatedAt = '{DateTime.Now.AddDays(-31):yyyy-MM-dd HH:mm:ss}' WHERE nodeUID = 'old'; " +
                         $"UPDATE SystemEvent SET CreatedAt = '{DateTime.Now.AddDays(-29):yyyy-MM-dd HH:mm:ss}' WHERE nodeUID = 'kept'");
        // The folders Program's logger writes: Server:LogPath/Health Monitoring/yyyy-MM-dd.
        var logs = Path.Combine(host.LogPath, "Health Monitoring");
        // A folder named keep is no date, so it must survive whatever its age.
        var folders = new[] { DateTime.Now.AddDays(-8), DateTime.Now.AddDays(-6) }.Select(x => Path.Combine(logs, x.ToString("yyyy-MM-dd"))).Append(Path.Combine(logs, "keep")).ToList();
        folders.ForEach(x => Directory.CreateDirectory(x));

        await new DataCleanerJob(NullLogger<DataCleanerJob>.Instance, host.Storage.Provider, host.Get<IConfigManager>()).Execute(null);

        // Querying from a year back would also return the old row had it survived.
        Assert.Equal("kept", Assert.Single(await events.GetAllSystemEvents(DateTime.Now.AddYears(-1))).nodeUID);
        // In folder order: the 8-day folder is gone, while the 6-day folder and keep remain.
        Assert.Equal(new[] { false, true, true }, folders.Select(Directory.Exists));
    }
}
