/*
 * Renders the device tree and overview components in a PagesHost, whose VssStandIn supplies three
 * servers (Local VSS, Warehouse NVR, Branch VSS) and five cameras. Texts trims each element's text
 * so expected names compare in order. The tree test checks listing, the recording mark, a hover
 * tooltip and search filtering. The dialog test walks from the NVR's status dialog, through its
 * device counter, to a camera's status. The overview test checks counts and opens device lists by
 * type and by offline status. The last two call VssPassAsync first, so device histories exist
 * before rendering.
 */
using AngleSharp.Dom;
using Bunit;
using HealthMonitor.Server.Components.VSS;
using HealthMonitor.Server.Components.VSS.DeviceTree;
using static HealthMonitor.Tests.Pages.PagesHost;

namespace HealthMonitor.Tests.Pages;

public class DevicePagesTests
{
    private static string[] Texts(IEnumerable<IElement> elements) => elements.Select(x => x.TextContent.Trim()).ToArray();

    [Fact]
    public async Task Tree_ListsTheServersDevices_AndFiltersBySearch()
    {
        await using var host = await StartAsync();
        var tree = host.Render<VSSDeviceTree>();

        // Tree order: each server followed by its cameras, with Warehouse NVR and its cameras
        // placed under Local VSS.
        tree.WaitForAssertion(() => Assert.Equal(new[] { "Local VSS", "Lobby", "Parking", "Warehouse NVR", "Dock", "Gate", "Branch VSS", "Entrance" },
            Texts(tree.FindAll(".device-button"))), Wait);
        // A recording camera's icon has its red dot; hovering a node shows its tooltip.
        var lobby = tree.FindAll(".mud-list-item").Single(x => x.TextContent.Trim() == "Lobby");
        Assert.Contains("#FF0000", lobby.InnerHtml);
        lobby.QuerySelector(".mud-menu").PointerEnter();
        // The tooltip is rendered in the popover provider, not in the tree, so it is searched in
        // host.Popovers.
        host.Popovers.WaitForAssertion(() => Assert.Contains("192.0.2.11", host.Popovers.Find(".mud-popover-open").TextContent), Wait);

        tree.Find("input").Input("gate");
        // Searching "gate" keeps the matching camera together with its ancestors: Local VSS,
        // Warehouse NVR, Gate.
        tree.WaitForAssertion(() => Assert.Equal(new[] { "Local VSS", "Warehouse NVR", "Gate" }, Texts(tree.FindAll(".device-button"))), Wait);
    }

    [Fact]
    public async Task TreeNode_OpensItsStatusDialog_WhoseCountersPickAnotherDevice()
    {
        await using var host = await StartAsync();
        await host.VssPassAsync();
        var tree = host.Render<VSSDeviceTree>();
        // Each click opens a new dialog on top, so the last one in the provider is the one
        // showing.
        IElement Dialog() => host.Dialogs.FindAll(".mud-dialog").Last();

        // Clicking inside WaitForAssertion retries until the NVR's button has been rendered.
        tree.WaitForAssertion(() => tree.FindAll(".device-button").Single(x => x.TextContent.Trim() == "Warehouse NVR").Click(), Wait);
        host.Dialogs.WaitForAssertion(() =>
        {
            Assert.Contains("Warehouse NVR Status", Dialog().QuerySelector(".mud-dialog-title").TextContent);
            Assert.Contains("Local VSS", Dialog().QuerySelector(".mud-dialog-title").TextContent);
            Assert.Contains("NVR Status History", Dialog().QuerySelector(".mud-dialog-title").TextContent);
            Assert.NotNull(Dialog().QuerySelector("#nvr-status"));
            Assert.Equal(new[] { "1", "2" }, Texts(Dialog().QuerySelectorAll(".total-count-simple")));
            Assert.Contains("ND-400", Dialog().TextContent);
            Assert.Contains("127.0.0.1", Assert.Single(Dialog().QuerySelectorAll("#device-status tbody tr")).TextContent);
        }, Wait);

        // The second counter opens the list of the NVR's two cameras, Dock and Gate.
        Dialog().QuerySelectorAll(".total-count-simple")[1].Click();
        host.Dialogs.WaitForAssertion(() => Assert.Equal(new[] { "Dock", "Gate" }, Texts(Dialog().QuerySelectorAll("tbody tr td:first-child"))), Wait);
        // Row index 1 is Gate, whose status dialog opens on top.
        Dialog().QuerySelectorAll("tbody tr")[1].Click();
        host.Dialogs.WaitForAssertion(() =>
        {
            Assert.Contains("Gate Status", Dialog().QuerySelector(".mud-dialog-title").TextContent);
            Assert.Contains("00:02:D1:00:00:22", Dialog().TextContent);
            Assert.Contains("192.0.2.22", Assert.Single(Dialog().QuerySelectorAll("#device-status tbody tr")).TextContent);
        }, Wait);
    }

    [Fact]
    public async Task Overview_CountsTheServersTree_AndOpensTheDeviceListByTypeAndStatus()
    {
        await using var host = await StartAsync();
        await host.VssPassAsync();
        var overview = host.Render<VSSOverViewV2>();
        overview.WaitForAssertion(() =>
        {
            // Three servers and five cameras.
            Assert.Equal(new[] { "3", "5" }, Texts(overview.FindAll(".total-count-simple")));
            Assert.Equal(new[] { "3", "0", "4", "1", "4" }, Texts(overview.FindAll(".status-number-large")));
        }, Wait);

        IElement TopDialog() => host.Dialogs.FindAll(".mud-dialog").Last();
        string[] Names() => TopDialog().QuerySelectorAll("tbody tr").Select(x => x.QuerySelector("td").TextContent.Trim()).ToArray();
        overview.FindAll(".total-count-simple")[0].Click();
        host.Dialogs.WaitForAssertion(() => Assert.Equal(new[] { "Local VSS", "Warehouse NVR", "Branch VSS" }, Names()), Wait);
        // The second offline card lists only Parking.
        overview.FindAll(".offline-card")[1].Click();
        host.Dialogs.WaitForAssertion(() => Assert.Equal(new[] { "Parking" }, Names()), Wait);

        // The row's server opens the server's status, the row its own.
        TopDialog().QuerySelector("tbody tr .mud-link").Click();
        host.Dialogs.WaitForAssertion(() => Assert.Contains("Local VSS Status", TopDialog().QuerySelector(".mud-dialog-title").TextContent), Wait);
        // Dialog 0 is the server list, dialog 1 Parking's list and dialog 2 Local VSS's status, so
        // the row clicked here opens Parking's own status.
        host.Dialogs.FindAll(".mud-dialog")[1].QuerySelector("tbody tr").Click();
        host.Dialogs.WaitForAssertion(() =>
        {
            Assert.Contains("Parking Status", TopDialog().QuerySelector(".mud-dialog-title").TextContent);
            Assert.Contains("OFFLINE", Assert.Single(TopDialog().QuerySelectorAll("#device-status tbody tr")).TextContent);
        }, Wait);
    }
}
