using System.Text.Json.Nodes;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace HealthMonitor.Tests.PoE;

/// <summary>
/// PoEService against the switch stand-in, started per test on free ports from a copy of its data
/// file.
/// </summary>
public class PoEServiceTests : IAsyncLifetime
{
    private readonly HttpClient _http = new();
    private PoeStandIn _standIn;

    /// <summary>
    /// With UseCookies off the handler keeps no cookies of its own; the session a switch gets is
    /// held in its switchCookie, which is read below.
    /// </summary>
    private readonly PoEService _service = new(NullLogger<PoEService>.Instance, new ServiceCollection()
        .AddHttpClient(PoEService.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { UseCookies = false })
        .Services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

    public async Task InitializeAsync() => _standIn = await PoeStandIn.StartAsync();

    public async Task DisposeAsync() => await _standIn.DisposeAsync();

    private JsonNode Data(PoEType type) => _standIn.Data(type);

    private PoESwitch Switch(PoEType type, string password = null) => _standIn.Switch(type, password);

    private List<string> Macs(PoEType type) => _standIn.Macs(type);

    [Theory]
    [InlineData(PoEType.L2)]
    [InlineData(PoEType.Lite)]
    public async Task SignsInAndReadsSwitch(PoEType type)
    {
        var poESwitch = Switch(type);

        var info = await _service.GetPoESystemInfo(poESwitch);
        var status = await _service.GetPoEPortStatus(poESwitch);
        var devices = await _service.GetPoEDevListTableResp(poESwitch);

        Assert.Equal((string)Data(type)["sys_info"]["system"]["information"]["model_name"], info.system.information.model_name);
        Assert.Equal((int)Data(type)["poe_status"]["poe"]["total_power_used"], status.poe.total_power_used);
        Assert.Equal(Macs(type), devices.Select(x => x.mac));
    }

    [Theory]
    [InlineData(PoEType.L2)]
    [InlineData(PoEType.Lite)]
    public async Task UnknownType_IsFoundBySigningIn(PoEType type)
    {
        // As PoEDrawer adds a switch: no type given.
        var poESwitch = Switch(type);
        // Unknown type: GetPoESystemInfo must find the type and write it back onto this switch
        // object.
        poESwitch.PoEType = PoEType.Unknown;

        Assert.NotNull((await _service.GetPoESystemInfo(poESwitch)).system);
        Assert.Equal(type, poESwitch.PoEType);
    }

    [Theory]
    [InlineData(PoEType.L2)]
    [InlineData(PoEType.Lite)]
    public async Task ExpiredSession_IsRenewedAndRetried(PoEType type)
    {
        var poESwitch = Switch(type);
        Assert.NotNull(await _service.GetPoESystemInfo(poESwitch));
        var cookie = poESwitch.switchCookie;

        var expire = await _http.PostAsync($"http://127.0.0.1:{poESwitch.Port}/standin/expire", null);
        Assert.Contains("\"expired\":1", await expire.Content.ReadAsStringAsync());

        // The read still succeeds after expiry. Only for Lite is a new cookie checked for.
        Assert.NotNull(await _service.GetPoEPortStatus(poESwitch));
        if (type == PoEType.Lite)
        {
            Assert.NotEqual(cookie, poESwitch.switchCookie);
        }
    }

    [Theory]
    [InlineData(PoEType.L2)]
    [InlineData(PoEType.Lite)]
    public async Task WrongPassword_IsRefused(PoEType type)
    {
        var poESwitch = Switch(type, "wrong");

        // A refused sign-in gives false, and later reads return null.
        Assert.False(await _service.VaildPoETypeAndRefreshSession(poESwitch));
        Assert.Null(await _service.GetPoESystemInfo(poESwitch));
    }

    [Fact]
    public async Task RebootCommand_ReachesSwitch()
    {
        // Lite, signed in by the command itself: the POST is retried after the sign-in.
        var poESwitch = Switch(PoEType.Lite);
        var mac = Macs(PoEType.Lite)[0];

        Assert.True(await _service.SendTopologyCmd(poESwitch, mac, TopologyChangeCMD.Reboot));
        // A MAC the switch does not list gives false.
        Assert.False(await _service.SendTopologyCmd(poESwitch, "02:ff:ff:ff:ff:ff", TopologyChangeCMD.Reboot));

        var device = (await _service.GetPoEDevListTableResp(poESwitch)).Single(x => x.mac == mac);
        Assert.Equal("rebooting", device.status);
        // The reboot is recorded as exactly one event on that device.
        Assert.Single(device.events);
    }

    [Fact]
    public async Task DeviceTable_IsKeptPerSwitch()
    {
        var l2 = Switch(PoEType.L2);
        var lite = Switch(PoEType.Lite);
        // Nothing is kept for a switch before an update.
        Assert.Null(await _service.GetPoETableDeviceBySwitch(l2));

        var devices = await _service.GetPoEDevListTableResp(l2);
        await _service.UpdatePoEDeviceTableDict(l2, devices);

        // Assert.Same: the very list passed in is kept, not a copy of it.
        Assert.Same(devices, await _service.GetPoETableDeviceBySwitch(l2));
        Assert.Null(await _service.GetPoETableDeviceBySwitch(lite));
    }

    [Fact]
    public async Task RefreshRequest_ReachesSubscribers_AndAllowsNone()
    {
        // With no subscribers the call completes without error. After one subscriber is added, the
        // next call runs it once, so calls is 1.
        await _service.InvokeRequestRefreshAsync();
        var calls = 0;
        _service.AsyncRefreshRequested += () => { calls++; return Task.CompletedTask; };

        await _service.InvokeRequestRefreshAsync();

        Assert.Equal(1, calls);
    }
}
