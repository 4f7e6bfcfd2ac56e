/*
 * Keeps one WebSocket open to the VSS plugin endpoint. ConnectAsync replaces any earlier socket,
 * sends the Subscribe message, reads one reply, and then starts a background loop. That loop hands
 * each NotifyEvent message to the handlers registered through OnMessageReceived, one handler after
 * another. The _server field, set on each connect, is also used by GetVortexDeviceID for an HTTP
 * call with the same account. DisconnectAsync clears the socket field, so GetWebSocketState then
 * reports None.
 */
using System.Net.WebSockets;
using System.Text;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;

namespace Meltalix.Shared.ServiceAPILib.Services;

/// <summary>
/// Plugin channel of the VSS server: VSSPLGMessage JSON over ws://{ip}:{port}/plugin with the
/// server account as basic auth. The client subscribes with an Init message and waits for the
/// Response; every NotifyEvent after that goes to AsyncMessageReceived.
/// </summary>
public class VSSPluginService : IVSSPluginService
{
    private readonly ILogger<VSSPluginService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private ClientWebSocket _socket;
    /// <summary>
    /// Kept even when the connect fails, so GetVortexDeviceID can still reach the server.
    /// </summary>
    private VSSServer _server;

    public VSSPluginService(ILogger<VSSPluginService> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    public event Func<VSSPLGMessage, Task> AsyncMessageReceived;

    /// <summary>
    /// Drops the socket held before, if any; a failed connect is logged and leaves a socket that
    /// is not Open, so the caller's state check connects again later.
    /// </summary>
    public async Task ConnectAsync(VSSServer server)
    {
        _server = server;
        // The old socket's receive loop holds its own reference to it. That loop ends once calls
        // on the disposed socket fail.
        _socket?.Dispose();
        var socket = new ClientWebSocket();
        _socket = socket;
        try
        {
            // Headers have to be set before ConnectAsync, because ClientWebSocket options cannot
            // be changed after connecting.
            socket.Options.SetRequestHeader("Authorization", "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{server.account}:{server.password}")));
            await socket.ConnectAsync(new Uri($"ws://{server.ip}:{server.port}/plugin"), CancellationToken.None);
            // The subscribe payload is serialized on its own and carried as a string in data, so
            // it ends up JSON-encoded inside the outer JSON.
            var init = new VSSPLGMessage
            {
                cmd = "Subscribe",
                msgType = VSSPLGMsgType.Init,
                data = JsonConvert.SerializeObject(new VSSPLGSubscribeMessage { EventType = "All", PluginID = "HealthMonitor" })
            };
            await socket.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(init)), WebSocketMessageType.Text, true, CancellationToken.None);
            // This first reply is consumed here, before the loop starts, so handlers never see it.
            // It is null if the server closed the socket.
            var response = await Receive(socket);
            _logger.LogInformation($"VSSPluginService connected, response : {response?.msgType}");
            // Deliberately not awaited; the loop keeps running until this particular socket leaves
            // the Open state.
            _ = ReceiveLoop(socket);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "VSSPluginService ConnectAsync Exception :" + e.Message);
            // Abort leaves the socket in the Aborted state, so a later state check sees that it is
            // not Open.
            socket.Abort();
        }
    }

    public async Task DisconnectAsync()
    {
        var socket = _socket;
        // The field is cleared before closing, so GetWebSocketState reports None even while the
        // close is still in progress.
        _socket = null;
        try
        {
            if (socket?.State == WebSocketState.Open)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "VSSPluginService DisconnectAsync Exception :" + e.Message);
        }
        socket?.Dispose();
    }

    public void OnMessageReceived(Func<VSSPLGMessage, Task> onMessageReceived)
    {
        // Handlers accumulate, and registering the same handler twice makes it run twice per
        // event.
        AsyncMessageReceived += onMessageReceived;
    }

    public async Task InvokeOnMessageReceived(VSSPLGMessage message)
    {
        // Each async handler is awaited in turn. If one throws, the remaining handlers are skipped
        // and the exception reaches the caller.
        foreach (var handler in AsyncMessageReceived?.GetInvocationList().Cast<Func<VSSPLGMessage, Task>>() ?? Enumerable.Empty<Func<VSSPLGMessage, Task>>())
        {
            await handler(message);
        }
    }

    public Task<WebSocketState> GetWebSocketState()
    {
        return Task.FromResult(_socket?.State ?? WebSocketState.None);
    }

    /// <summary>
    /// Empty when no server was given yet or the server does not answer.
    /// </summary>
    public async Task<string> GetVortexDeviceID()
    {
        if (_server == null)
        {
            return string.Empty;
        }
        try
        {
            return await _httpClientFactory.CreateClient().GetJsonAsync<string>($"http://{_server.ip}:{_server.port}/api/vortexDeviceId", _server.account, _server.password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "VSSPluginService GetVortexDeviceID Exception :" + e.Message);
            return string.Empty;
        }
    }

    private async Task ReceiveLoop(ClientWebSocket socket)
    {
        try
        {
            // Ends after a Close frame, because the state then moves to CloseReceived.
            while (socket.State == WebSocketState.Open)
            {
                var message = await Receive(socket);
                // Other message types are dropped, and so is the null that Receive returns on
                // close.
                if (message?.msgType == VSSPLGMsgType.NotifyEvent)
                {
                    try
                    {
                        await InvokeOnMessageReceived(message);
                    }
                    catch (Exception e)
                    {
                        // Caught for each message so that one failing handler does not stop the
                        // loop.
                        _logger.LogError(e, "VSSPluginService message handler Exception :" + e.Message);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // The loop ends when a receive fails or the socket is disposed. Reconnecting is left
            // to the caller's state check.
            _logger.LogWarning(e, "VSSPluginService ReceiveLoop Exception :" + e.Message);
        }
    }

    /// <summary>
    /// Null when the server closes the socket.
    /// </summary>
    private static async Task<VSSPLGMessage> Receive(ClientWebSocket socket)
    {
        // A long message arrives in 8 KB chunks; for example, 20000 bytes comes as reads of 8192,
        // 8192 and 3616 bytes.
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            text.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // The text is decoded only after the whole message has arrived, so a UTF-8 character that
        // was split across chunks still decodes correctly.
        return JsonConvert.DeserializeObject<VSSPLGMessage>(Encoding.UTF8.GetString(text.ToArray()));
    }
}
