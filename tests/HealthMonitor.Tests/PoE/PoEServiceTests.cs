using System.Text.Json.Nodes;
using HealthMonitor.StandIn;
using HealthMonitor.Tests.Shared;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.AspNetCore.Builder;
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
    private WebApplication _standIn;
    private JsonArray _switches;

    private readonly PoEService _service = new(NullLogger<PoEService>.Instance, new ServiceCollection()
        .AddHttpClient(PoEService.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { UseCookies = false })
        .Services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

    public async Task InitializeAsync()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/StandIn/data/poe.json")))
        {
            dir = dir.Parent;
        }
        var data = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(dir.FullName, "stubs/StandIn/data/poe.json")));
        _switches = data["switches"].AsArray();
        foreach (var sw in _switches)
        {
            sw["port"] = SMTPHelperTests.FreePort();
        }
        var temp = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(temp, "poe.json"), data.ToJsonString());
        _standIn = StandInProgram.Build(new[]
        {
            $"--StandIn:PoeData={Path.Combine(temp, "poe.json")}", $"--StandIn:Port={SMTPHelperTests.FreePort()}",
            $"--StandIn:SmtpPort={SMTPHelperTests.FreePort()}", $"--StandIn:MailFolder={Path.Combine(temp, "mails")}",
            $"--StandIn:VssData={HealthMonitor.Tests.VSS.VssStandIn.DataWithoutNvrs()}"
        });
        await _standIn.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _standIn.StopAsync();
        await _standIn.DisposeAsync();
    }

    private JsonNode Data(PoEType type) => _switches.First(x => (string)x["type"] == type.ToString());

    private PoESwitch Switch(PoEType type, string password = null)
    {
        var sw = Data(type);
        return new PoESwitch
        {
            Id = (int)sw["port"], Ip = "127.0.0.1", Port = (int)sw["port"], PoEType = type,
            Username = (string)sw["username"], Password = password ?? (string)sw["password"]
        };
    }

    private List<string> Macs(PoEType type) =>
        Data(type)["dev_list_table"]["device_list_table"][0]["device_list"].AsArray().Select(x => (string)x["mac"]).ToList();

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
    public async Task ExpiredSession_IsRenewedAndRetried(PoEType type)
    {
        var poESwitch = Switch(type);
        Assert.NotNull(await _service.GetPoESystemInfo(poESwitch));
        var cookie = poESwitch.switchCookie;

        var expire = await _http.PostAsync($"http://127.0.0.1:{poESwitch.Port}/standin/expire", null);
        Assert.Contains("\"expired\":1", await expire.Content.ReadAsStringAsync());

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
        Assert.False(await _service.SendTopologyCmd(poESwitch, "02:ff:ff:ff:ff:ff", TopologyChangeCMD.Reboot));

        var device = (await _service.GetPoEDevListTableResp(poESwitch)).Single(x => x.mac == mac);
        Assert.Equal("rebooting", device.status);
        Assert.Single(device.events);
    }

    [Fact]
    public async Task DeviceTable_IsKeptPerSwitch()
    {
        var l2 = Switch(PoEType.L2);
        var lite = Switch(PoEType.Lite);
        Assert.Null(await _service.GetPoETableDeviceBySwitch(l2));

        var devices = await _service.GetPoEDevListTableResp(l2);
        await _service.UpdatePoEDeviceTableDict(l2, devices);

        Assert.Same(devices, await _service.GetPoETableDeviceBySwitch(l2));
        Assert.Null(await _service.GetPoETableDeviceBySwitch(lite));
    }

    [Fact]
    public async Task RefreshRequest_ReachesSubscribers_AndAllowsNone()
    {
        await _service.InvokeRequestRefreshAsync();
        var calls = 0;
        _service.AsyncRefreshRequested += () => { calls++; return Task.CompletedTask; };

        await _service.InvokeRequestRefreshAsync();

        Assert.Equal(1, calls);
    }
}
