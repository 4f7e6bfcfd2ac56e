using Bunit;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Report;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Services;
using HealthMonitor.Shared.Service;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using Newtonsoft.Json.Linq;

namespace HealthMonitor.Tests.Reports;

public class ExplorePageTests
{
    [Fact]
    public async Task ExplorePage_SearchShowsTheSmartRowsWithTheirDisks_AndExportMailsTheCsv()
    {
        await using var host = await ReportHost.StartAsync();
        var disk = new HDD { Model = "WD Red", Serial = "S1", IsOK = true, DriverLetters = { "D:", "E:" } };
        await host.Get<ISystemInfoHistoryRepository>().InsertSystemInfoHistories(new List<SystemInfoHistory>
        {
            new() { SystemInfoType = SystemInfoType.S_M_A_R_T, Name = disk.Model, Value = "True", Content = JObject.FromObject(disk) }
        });
        // Writes the sender and recipients without other changes, so the export has addresses to
        // mail to.
        await host.Notify(_ => { });
        await using var context = new BunitContext();
        // Loose mode gives MudBlazor's JavaScript calls default results instead of failing them.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddMudServices().AddScoped<IUIService, UIService>()
            .AddSingleton(host.Get<IReportService>()).AddSingleton(host.Get<IVSSService>())
            .AddSingleton(host.Get<IConfigManager>()).AddSingleton(host.Get<ISettingRepository>());
        // The popover and dialog providers are rendered first so the page's selects and the export
        // dialog have a host; the dialog provider is kept to read the dialog's markup.
        context.Render<MudBlazor.MudPopoverProvider>();
        var dialogs = context.Render<MudBlazor.MudDialogProvider>();
        var page = context.Render<ExploreHistory>();
        page.WaitForAssertion(() => Assert.NotNull(page.Instance.reportExploreFilter));
        // What the Type and Server selects of the filter set.
        page.Instance.reportExploreFilter.dataType = ReportDataType.System;
        // OS is the filter value under which S.M.A.R.T. rows are listed, as ReportServiceTests
        // also uses it.
        page.Instance.reportExploreFilter.systemInfoType = SystemInfoType.OS;
        // Found and clicked in one go, as the filter re-renders while it loads its lists.
        await page.InvokeAsync(() => page.FindAll("button").First(x => x.TextContent.Contains("Search")).ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("D: E:", page.Markup));

        var mails = await host.MailsOf(async () =>
        {
            // The click's task is held rather than awaited, since the export waits on the dialog
            // that is answered below.
            var export = page.InvokeAsync(() => page.FindAll("button").First(x => x.TextContent.Contains("Export")).ClickAsync(new()));
            dialogs.WaitForAssertion(() => Assert.Contains("Would you like to receive reports", dialogs.Markup));
            // The message is markup: its tags make line breaks rather than text.
            Assert.DoesNotContain("<p>", dialogs.Find(".mud-dialog-content").TextContent);
            await dialogs.InvokeAsync(() => dialogs.FindAll("button").First(x => x.TextContent.Trim() == "Yes").ClickAsync(new()));
            await export;
            // The page hands the mail to a background task.
            for (var i = 0; i < 100 && host.Mails.Length == 0; i++) await Task.Delay(100);
        });
        // Exactly one mail with exactly one attachment must arrive; IsOK true is written as
        // Healthy, followed by the model and the space-joined letters.
        var attachment = Assert.IsType<MimeKit.MimePart>(Assert.Single(Assert.Single(mails).Attachments));
        Assert.StartsWith("System_SMART_", attachment.FileName);
        using var csv = new StreamReader(attachment.Content.Open());
        Assert.Contains("Healthy,WD Red,D: E:,", csv.ReadToEnd());
    }
}
