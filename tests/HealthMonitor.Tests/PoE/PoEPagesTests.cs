using Bunit;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.LocalStorage.Util;
using HealthMonitor.Server.Components.Device.PoE;
using HealthMonitor.Server.Components.Device.PoE.Dto;
using HealthMonitor.Server.DependencyInjection;
using HealthMonitor.Server.Job;
using HealthMonitor.Shared.Dto;
using HealthMonitor.Tests.Shared;
using HealthMonitor.Tests.Storage;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;

namespace HealthMonitor.Tests.PoE;

/// <summary>
/// PoEDeviceMonitorJob and the PoE pages against the switch stand-in, over a temp storage with the
/// services the server module registers (the pages take MudBlazor's from AddBlazorSetup).
/// </summary>
public class PoEPagesTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh context and storage.
    /// </summary>
    private readonly BunitContext _ui = new();
    private readonly StorageHost _storage = new(configure: s => s.AddHealthMonitorServices());
    /// <summary>
    /// Null until InitializeAsync starts it.
    /// </summary>
    private PoeStandIn _standIn;

    /// <summary>
    /// Resolved from the storage provider on each access.
    /// </summary>
    private IPoERepository Repository => _storage.Get<IPoERepository>();
    private IPoEService Service => _storage.Get<IPoEService>();

    public async Task InitializeAsync()
    {
        _standIn = await PoeStandIn.StartAsync();
        _ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // The first page and switch calls of a run are slow to start.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        _ui.Services.AddBlazorSetup();
        _ui.Services.AddFallbackServiceProvider(_storage.Scope.ServiceProvider);
    }

    public async Task DisposeAsync()
    {
        await _ui.DisposeAsync();
        _storage.Dispose();
        await _standIn.DisposeAsync();
    }

    /// <summary>Stores the switch as PoEDrawer does, with the MAC its system info gives.</summary>
    private async Task<PoESwitch> Store(PoEType type)
    {
        var sw = _standIn.Switch(type);
        // Id is cleared before the switch is inserted.
        sw.Id = 0;
        // The MAC is stored because the Ticket is decrypted with it as the key (see the Drawer
        // test).
        sw.Mac = (string)_standIn.Data(type)["sys_info"]["system"]["information"]["mac_addr"];
        await Repository.InsertPoESwitch(sw);
        return sw;
    }

    /// <summary>What MainLayout gives the pages: popovers and dialogs.</summary>
    private IRenderedComponent<IComponent> Providers(RenderFragment page = null) => _ui.Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0);
        b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1);
        b.CloseComponent();
        // Sequence numbers 0, 1 and 2 fix each frame's place in the render tree; the page comes
        // after both providers.
        b.AddContent(2, page);
    });

    /// <summary>
    /// A new job on each call, built only from a logger and the storage provider.
    /// </summary>
    private Task RunJob() => new PoEDeviceMonitorJob(NullLogger<PoEDeviceMonitorJob>.Instance, _storage.Provider).Execute(null);

    [Fact]
    public async Task MonitorJob_StoresHistoryPerSwitch_AndKeepsDeviceTable()
    {
        var online = new[] { await Store(PoEType.L2), await Store(PoEType.Lite) };
        // A third switch, "Gone", with an unused MAC and a free port where nothing listens.
        var unreachable = _standIn.Switch(PoEType.L2);
        unreachable.Id = 0;
        unreachable.Name = "Gone";
        unreachable.Mac = "02:00:00:00:99:01";
        unreachable.Port = SMTPHelperTests.FreePort();
        await Repository.InsertPoESwitch(unreachable);
        var refreshes = 0;
        // The handler may run off the test thread, so the count is incremented with Interlocked.
        Service.AsyncRefreshRequested += () => { Interlocked.Increment(ref refreshes); return Task.CompletedTask; };

        await RunJob();

        foreach (var sw in online)
        {
            var data = _standIn.Data(sw.PoEType);
            var history = Assert.Single(await Repository.GetPoEHistories(sw));
            Assert.True(history.isOnline);
            Assert.Equal((string)data["sys_info"]["system"]["information"]["cpu_load"], history.informationHistory.cpu_load);
            Assert.Equal((int)data["poe_status"]["poe"]["total_power_used"], history.statusHistory.poe.total_power_used);
            Assert.Equal(_standIn.Macs(sw.PoEType), history.TableDevices.Select(x => x.mac));
            Assert.Equal(_standIn.Macs(sw.PoEType), (await Service.GetPoETableDeviceBySwitch(sw)).Select(x => x.mac));
        }
        var offline = Assert.Single(await Repository.GetPoEHistories(unreachable));
        Assert.False(offline.isOnline);
        // The unreachable switch gets an offline row with no system info.
        Assert.Null(offline.informationHistory);
        // No device table is kept for the unreachable switch.
        Assert.Null(await Service.GetPoETableDeviceBySwitch(unreachable));
        // One refresh per stored switch: two online plus one unreachable gives 3.
        Assert.Equal(3, refreshes);
    }

    [Fact]
    public async Task Drawer_AddsSwitches_WithCredentialsEncrypted()
    {
        var snackbar = _ui.Services.GetRequiredService<ISnackbar>();
        // The drawer is rendered alone in Add mode; both switches go through this one instance.
        var cut = _ui.Render<PoEDrawer>(p => p.Add(x => x.deviceAction, DeviceAction.Add));
        // One after the other in the same drawer, the type of each found by the client.
        foreach (var type in new[] { PoEType.L2, PoEType.Lite })
        {
            var data = _standIn.Data(type);
            cut.Find("button").Click();
            // Inputs in order: type, host, port, user name and password.
            cut.FindAll("input")[0].Change(type.ToString());
            cut.FindAll("input")[1].Input("127.0.0.1");
            cut.FindAll("input")[2].Change(((int)data["port"]).ToString());
            cut.FindAll("input")[3].Change((string)data["username"]);
            cut.FindAll("input")[4].Change((string)data["password"]);
            cut.Find("button.mud-button-filled").Click();
            // The success snackbar reads the type followed by "create success", e.g. "L2 create
            // success".
            cut.WaitForAssertion(() => Assert.Contains(snackbar.ShownSnackbars, x => x.Message == type + " create success"));
        }

        var stored = await Repository.GetAllPoESwitchDevice();
        Assert.Equal(new[] { PoEType.L2, PoEType.Lite }, stored.Select(x => x.PoEType));
        foreach (var sw in stored)
        {
            var data = _standIn.Data(sw.PoEType);
            Assert.Equal((string)data["sys_info"]["system"]["information"]["mac_addr"], sw.Mac);
            // The stored Ticket does not contain the plain password.
            Assert.DoesNotContain((string)data["password"], sw.Ticket);
            // The Ticket decrypts with the switch's MAC to "username:password"; a user "u" with
            // password "p" would give "u:p".
            Assert.Equal((string)data["username"] + ":" + (string)data["password"], CryptUtil.DecryptPassword(sw.Ticket, sw.Mac));
            // Adding a switch also stores one online history row for it.
            Assert.True(Assert.Single(await Repository.GetPoEHistories(sw)).isOnline);
        }
    }

    [Fact]
    public async Task DeviceDialog_RebootReachesSwitch_AndOneThatFailsIsToldSo()
    {
        var lite = await Store(PoEType.Lite);
        var mac = _standIn.Macs(PoEType.Lite)[0];
        await RunJob();
        var cut = Providers();
        // The dialog is shown through IDialogService on the dispatcher and renders inside the
        // providers of cut.
        await cut.InvokeAsync(() => _ui.Services.GetRequiredService<IDialogService>().ShowAsync<PoEDeviceTableDialog>("PoE Device List",
            new DialogParameters<PoEDeviceTableDialog> { { x => x.poESwitch, lite }, { x => x.action, PoEDeviceTableAction.TakePoETableDeviceFromApi } }));

        // Clicks Reboot, then confirms; each WaitForAssertion retries until its button appears.
        void Reboot()
        {
            cut.WaitForAssertion(() => cut.FindAll("button").First(x => x.TextContent.Contains("Reboot")).Click());
            cut.WaitForAssertion(() => cut.FindAll("button").First(x => x.TextContent.Contains("Yes, Restart")).Click());
        }
        var snackbar = _ui.Services.GetRequiredService<ISnackbar>();
        Reboot();
        cut.WaitForAssertion(() => Assert.Contains(snackbar.ShownSnackbars, x => x.Message.StartsWith("Reboot") && x.Message.EndsWith("success")));

        Assert.Equal("rebooting", (await Service.GetPoEDevListTableResp(lite)).Single(x => x.mac == mac).status);

        // A switch that no longer answers: the reboot is told as failed.
        lite.Port = SMTPHelperTests.FreePort();
        Reboot();
        cut.WaitForAssertion(() => Assert.Contains(snackbar.ShownSnackbars, x => x.Message.StartsWith("Reboot") && x.Message.EndsWith("failed")));
    }

    [Fact]
    public async Task SwitchList_ShowsStoredSwitches_AndKeepsAnOpenDrawerOverReloads()
    {
        await Store(PoEType.L2);
        await Store(PoEType.Lite);
        var cut = Providers(b =>
        {
            b.OpenComponent<PoESwitchList>(0);
            b.CloseComponent();
        });
        cut.WaitForAssertion(() => Assert.Equal(new[] { "Lobby switch", "Parking switch" },
            cut.FindAll("tbody tr").Select(x => x.QuerySelector("td").TextContent.Trim())));

        // A reload as the monitor job asks for, then the second row's Edit.
        await Service.InvokeRequestRefreshAsync();
        cut.FindAll("button[title=Edit]")[1].Click();
        await Service.InvokeRequestRefreshAsync();

        // Keeps only the drawers whose MudDrawer is open.
        var open = cut.FindComponents<PoEDrawer>().Where(x => x.FindComponent<MudDrawer>().Instance.Open).ToList();
        Assert.Equal(("Parking switch", DeviceAction.Edit), (Assert.Single(open).Instance.targetSwitch.Name, open[0].Instance.deviceAction));
    }

    [Fact]
    public async Task Widget_ShowsLatestStateOfSwitch()
    {
        await Store(PoEType.L2);
        await RunJob();

        var cut = Providers(b =>
        {
            b.OpenComponent<PoEWidget>(0);
            b.CloseComponent();
        });

        // 262144KB in all, 144384KB free.
        cut.WaitForAssertion(() => Assert.Equal(new[] { "Lobby switch", "ONLINE", "7%", $"{Math.Round(44.921875, 2)}%" },
            cut.FindAll("tbody td").Select(x => x.TextContent.Trim())));
    }
}
