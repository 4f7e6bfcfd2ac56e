using System.Net.WebSockets;
using System.Reflection;
using HealthMonitor.Server.Services.Host;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Tests.Hosted;

[Collection("Hosted")]
public class VSSPLGHostedServiceTests
{
    [Fact]
    public async Task PushedEvents_BecomeHistoryAndSystemEvents_AndCheckReconnects()
    {
        await using var host = await ServerHost.StartAsync();
        var plugin = host.Storage.Get<IVSSPluginService>();
        var service = host.Create<VSSPLGHostedService>();
        await service.StartAsync(CancellationToken.None);
        await ServerHost.Until(async () => await plugin.GetWebSocketState() == WebSocketState.Open);

        await Push(host, "LoginFail", "{\"UserName\":\"admin\",\"IP\":\"127.0.0.1\"}");
        await Push(host, "RecordingError", "{\"Name\":\"VSS01/cam_1\",\"Reason\":\"disk full\"}");
        // Only the second push is waited for; the asserts that follow on the first push assume it
        // was already stored by then.
        await ServerHost.Until(() => Task.FromResult(host.Count("SystemEvent", "Type = 'RECORDING_ERROR' AND nodeUID = 'VSS01/cam_1'") == 1));
        Assert.Equal(1, host.Count("SystemEvent", "Type = 'SERVER_LOGIN_FAILED' AND nodeUID = 'VSS01'"));
        // Each push also adds one NotifyHistory row, one naming Local VSS and the other Lobby.
        Assert.Equal(1, host.Count("NotifyHistory", "EventType = 1 AND Content LIKE '%Local VSS%'"));
        Assert.Equal(1, host.Count("NotifyHistory", "EventType = 2 AND Content LIKE '%Lobby%'"));

        // The state check the loop runs every 50 s connects again once the server is back.
        await host.StandIn.RestartAsync();
        await ServerHost.Until(async () => await plugin.GetWebSocketState() != WebSocketState.Open);
        // Looked up by name and binding flags; renaming the method or making it static gives null
        // here, and Invoke then fails.
        var check = typeof(VSSPLGHostedService).GetMethod("CheckVSSPLGConnection", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)check.Invoke(service, new object[] { CancellationToken.None })!;
        await ServerHost.Until(async () => await plugin.GetWebSocketState() == WebSocketState.Open);
        await Push(host, "LoginFail", "{\"UserName\":\"admin\",\"IP\":\"127.0.0.1\"}");
        // A count of two shows that the reconnected socket delivered the new login failure.
        await ServerHost.Until(() => Task.FromResult(host.Count("SystemEvent", "Type = 'SERVER_LOGIN_FAILED' AND nodeUID = 'VSS01'") == 2));

        await service.StopAsync(CancellationToken.None);
        // StopAsync must leave the socket closed.
        Assert.NotEqual(WebSocketState.Open, await plugin.GetWebSocketState());
    }

    private static async Task Push(ServerHost host, string type, string extraInfo)
    {
        var response = await host.StandIn.PostAsync(host.StandIn.Port, $"/standin/plugin/push?type={type}", extraInfo);
        Assert.Equal("1", await response.Content.ReadAsStringAsync());
    }
}
