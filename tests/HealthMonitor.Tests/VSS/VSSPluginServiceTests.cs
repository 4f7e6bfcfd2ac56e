/*
 * Connects VSSPluginService's WebSocket to VssStandIn and drives events through its push endpoint.
 * Each handled message is queued in a channel so the test can await it with a time limit. One test
 * reads two event kinds and the device ID. The other restarts the server, waits for the socket to
 * drop, then reconnects and checks that the registered handler still receives events.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace HealthMonitor.Tests.VSS;

public class VSSPluginServiceTests
{
    /// <summary>
    /// Caps each wait, so a lost message or a socket that stays open fails the test instead of
    /// hanging.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Posts an event to the push endpoint and expects "1" back. It then takes the next message the
    /// handler queued, checks it is NotifyEvent and unwraps the event from its JSON data.
    /// </summary>
    private static async Task<VSSPLGEvent> Push(VssStandIn standIn, Channel<VSSPLGMessage> received, string type, string extraInfo)
    {
        Assert.Equal("1", await (await standIn.PostAsync(standIn.Port, $"/standin/plugin/push?type={type}", extraInfo)).Content.ReadAsStringAsync());
        var message = await received.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal(VSSPLGMsgType.NotifyEvent, message.msgType);
        return JsonConvert.DeserializeObject<VSSPLGEventMessage>(message.data).Event;
    }

    [Fact]
    public async Task PushedEvents_ReachHandler_AndDeviceIdIsRead()
    {
        await using var standIn = await VssStandIn.StartAsync();
        var plugin = standIn.Services.GetRequiredService<IVSSPluginService>();
        // The channel is unbounded, so the handler's write never waits and messages stay queued
        // until Push reads them.
        var received = Channel.CreateUnbounded<VSSPLGMessage>();
        plugin.AsyncMessageReceived += async m => await received.Writer.WriteAsync(m);

        await plugin.ConnectAsync(standIn.Server);
        Assert.Equal(WebSocketState.Open, await plugin.GetWebSocketState());
        Assert.Equal("VTX-0001-STANDIN", await plugin.GetVortexDeviceID());

        // The extra info goes through as the body and comes back as the event's JSON extra info
        // string.
        var loginFail = await Push(standIn, received, "LoginFail", "{\"UserName\":\"admin\",\"IP\":\"127.0.0.1\"}");
        Assert.Equal("LoginFail", loginFail.EventType);
        Assert.Equal("admin", JsonConvert.DeserializeObject<VSSLoginFailExtraInfo>(loginFail.EventExtraInfo).UserName);
        var recordingError = await Push(standIn, received, "RecordingError", "{\"Name\":\"VSS01/cam_1\",\"Reason\":\"disk full\"}");
        Assert.Equal("VSS01/cam_1", JsonConvert.DeserializeObject<VSSRecordErrorExtraInfo>(recordingError.EventExtraInfo).Name);

        // After disconnecting, the socket must have left the Open state.
        await plugin.DisconnectAsync();
        Assert.NotEqual(WebSocketState.Open, await plugin.GetWebSocketState());
    }

    [Fact]
    public async Task ConnectsAgain_AfterServerRestart()
    {
        await using var standIn = await VssStandIn.StartAsync();
        var plugin = standIn.Services.GetRequiredService<IVSSPluginService>();
        var received = Channel.CreateUnbounded<VSSPLGMessage>();
        // The handler is registered through OnMessageReceived rather than the event. The push
        // after reconnecting shows it still fires.
        plugin.OnMessageReceived(async m => await received.Writer.WriteAsync(m));
        await plugin.ConnectAsync(standIn.Server);

        // Restarting stops and rebuilds the app on the same ports, which drops the socket. The
        // loop polls every 20 ms, for at most Wait, until the client sees the socket leave Open.
        await standIn.RestartAsync();
        var waited = Task.Delay(Wait);
        while (await plugin.GetWebSocketState() == WebSocketState.Open && !waited.IsCompleted)
        {
            await Task.Delay(20);
        }
        Assert.NotEqual(WebSocketState.Open, await plugin.GetWebSocketState());

        // The same handler must receive events again on the new connection.
        await plugin.ConnectAsync(standIn.Server);
        Assert.Equal(WebSocketState.Open, await plugin.GetWebSocketState());
        Assert.Equal("NotifyCameraStatus", (await Push(standIn, received, "NotifyCameraStatus", "[{\"camUID\":\"VSS01/cam_2\",\"connected\":true}]")).EventType);
    }
}
