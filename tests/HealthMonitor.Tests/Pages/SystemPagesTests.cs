/*
 * Renders the Home page and NotifyHistoryWidget in a PagesHost. The Home test checks this
 * machine's name, the two recording groups and network items, and that a health button opens the
 * SMART dialog. The widget test inserts system events, ages the first two by two hours with direct
 * SQL, then checks the widget's list, its search over the last three hours, sorting by device, and
 * the reload on close. Rows collapses whitespace in each table row's text so cell texts compare as
 * one spaced string.
 */
using System.Text.RegularExpressions;
using Bunit;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Pages;
using HealthMonitor.Server.Components.Report;
using static HealthMonitor.Tests.Pages.PagesHost;

namespace HealthMonitor.Tests.Pages;

public class SystemPagesTests
{
    [Fact]
    public async Task Home_ShowsThisMachine_AndTheRecordingDisks_WhoseSmartDialogOpens()
    {
        await using var host = await StartAsync();
        var home = host.Render<Home>();

        home.WaitForAssertion(() =>
        {
            Assert.Contains(Environment.MachineName, home.Find(".system-grid tbody").TextContent);
            Assert.Equal(new[] { "Recording Group 1", "Recording Group 2" }, home.FindAll(".group-name").Select(x => x.TextContent.Trim()));
            Assert.NotEmpty(home.FindAll(".network-item"));
        }, Wait);
        // The click runs through InvokeAsync on the renderer's dispatcher.
        await home.InvokeAsync(() => home.FindAll(".health-button")[0].Click());
        host.Dialogs.WaitForAssertion(() => Assert.Contains("S.M.A.R.T. Information", host.Dialogs.Find(".mud-dialog-content").TextContent), Wait);
    }

    [Fact]
    public async Task EventWidget_ShowsNewEvents_AndItsSearchFindsThemByTime()
    {
        await using var host = await StartAsync();
        await host.VssPassAsync();
        var events = host.Get<ISystemEventRepository>();
        var widget = host.Render<NotifyHistoryWidget>(p => p.Add(x => x.IsWidget, false));
        string[] Rows(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> c) =>
            c.FindAll("tbody tr").Select(x => Regex.Replace(x.TextContent, @"\s+", " ")).ToArray();

        await events.InsertSystemEvent(new SystemEvent { nodeUID = "VSS01/cam_2", Type = "CAMERA_OFFLINE", DeviceType = "CAMERA" });
        // cam_2 resolves to Parking, model SD-300, through the tree that VssPassAsync wrote.
        widget.WaitForAssertion(() => Assert.Contains("Camera offline Parking SD-300 CAMERA CAMERA_OFFLINE : Parking", Assert.Single(Rows(widget))), Wait);

        // One of a camera that the server no longer lists, so it has no device.
        await events.InsertSystemEvent(new SystemEvent { nodeUID = "VSS01/cam_9", Type = "CAMERA_OFFLINE", DeviceType = "CAMERA" });
        // Both events inserted so far, cam_2 and cam_9, move two hours back: out of the widget's
        // last hour but still inside the three-hour search.
        host.Storage.Sql("UPDATE SystemEvent SET CreatedAt = datetime(CreatedAt, '-2 hours')");
        await events.InsertSystemEvent(new SystemEvent { nodeUID = "NVR01", Type = "SERVER_LOGIN_FAILED", DeviceType = "LINUX_NVR" });
        await widget.InvokeAsync(() => widget.Find("button").Click());
        // The dialog opens with the same recent window, so only the fresh login event shows.
        host.Dialogs.WaitForAssertion(() => Assert.Contains("LINUX_NVR SERVER_LOGIN_FAILED : Warehouse NVR", Assert.Single(Rows(host.Dialogs))), Wait);
        host.Dialogs.Find(".mud-dialog-content button").Click();
        host.Popovers.WaitForAssertion(() => host.Popovers.FindAll(".mud-list-item").First(x => x.TextContent.Contains("Last 3 hour")).Click(), Wait);
        host.Dialogs.FindAll("button").First(x => x.TextContent.Trim() == "Search").Click();
        // Three chips: the newer login event first, then the two aged camera events.
        host.Dialogs.WaitForAssertion(() => Assert.Equal(new[] { "Server login failed", "Camera offline", "Camera offline" },
            host.Dialogs.FindAll("tbody .mud-chip").Select(x => x.TextContent.Trim())), Wait);
        // Sorted by device, the one without a device comes first.
        host.Dialogs.FindAll(".sortable-column-header").First(x => x.TextContent == "Device").Click();
        // cam_9 has no device, so it shows as Unknown Device and sorts first.
        host.Dialogs.WaitForAssertion(() => Assert.StartsWith("Unknown Device", host.Dialogs.Find("tbody tr td:nth-child(3)").TextContent.Trim()), Wait);

        // Closing the search reloads the widget's last hour, which the aged event has left.
        host.Dialogs.FindAll("button").First(x => x.TextContent.Trim() == "Close").Click();
        widget.WaitForAssertion(() => Assert.Contains("Server login failed", Assert.Single(Rows(widget))), Wait);
    }
}
