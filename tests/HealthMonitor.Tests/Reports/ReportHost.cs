using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.DependencyInjection;
using HealthMonitor.Tests.Storage;
using HealthMonitor.Tests.VSS;
using MimeKit;

namespace HealthMonitor.Tests.Reports;

/// <summary>
/// The server's own services (AddHealthMonitorServices) over a temp storage, pointed at the VSS
/// stand-in, whose SMTP sink keeps the mails as .eml files.
/// </summary>
internal sealed class ReportHost : IAsyncDisposable
{
    private ReportHost(VssStandIn vss, Dictionary<string, string> settings)
    {
        Vss = vss;
        // The caller's dictionary is filled in place, and these keys overwrite any the caller set.
        settings["VMS:port"] = vss.Port.ToString();
        settings["VMS:UserName"] = "hm";
        settings["VMS:Ticket"] = "cLNY5LS3x+aeElFE3ffREA==";
        // LogPath's initializer runs before the constructor body, so the temp folder already
        // exists here.
        settings["Server:LogPath"] = LogPath;
        Storage = new StorageHost(configure: services => services.AddHealthMonitorServices(), settings: settings);
    }

    public VssStandIn Vss { get; }
    public StorageHost Storage { get; }
    public string LogPath { get; } = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Listed afresh on every read, so two reads bracket the mails of a call.
    /// </summary>
    public string[] Mails => Directory.GetFiles(Path.GetDirectoryName(Vss.DataFile)!, "*.eml");

    public static async Task<ReportHost> StartAsync(Dictionary<string, string> settings = null) =>
        new(await VssStandIn.StartAsync(), settings ?? new Dictionary<string, string>());

    public T Get<T>() => Storage.Get<T>();

    public async Task Notify(Action<NotifySetting> edit)
    {
        var repository = Get<ISettingRepository>();
        var setting = await repository.GetNotifySetting();
        setting.Sender = "hm@example.com";
        setting.Recipient = "ops@example.com";
        setting.CCRecipient = "boss@example.com";
        // The edit runs after the fixed addresses are set, so a test can still override them.
        edit(setting);
        await repository.UpdateNotifySetting(setting);
    }

    /// <summary>
    /// Runs the action and returns the mails it sent, decoded.
    /// </summary>
    public async Task<List<MimeMessage>> MailsOf(Func<Task> action)
    {
        var before = Mails;
        await action();
        // Compares paths: files present before are left out, and mails written in the background
        // after action returns are missed.
        return Mails.Except(before).Select(x => MimeMessage.Load(x)).ToList();
    }

    public async ValueTask DisposeAsync()
    {
        Storage.Dispose();
        await Vss.DisposeAsync();
    }
}
