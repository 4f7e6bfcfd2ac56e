/*
 * Declares a plugin connection to a VSS server that reports a WebSocketState, delivers
 * VSSPLGMessage values to async handlers, and supplies a device ID.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Meltalix.Shared.Data.Data;

namespace Meltalix.Shared.ServiceAPILib.Services;

public interface IVSSPluginService
{
    Task ConnectAsync(VSSServer server);
    Task DisconnectAsync();
    /// <summary>
    /// Handlers can be attached either by this callback method or through the AsyncMessageReceived
    /// event.
    /// </summary>
    void OnMessageReceived(Func<VSSPLGMessage, Task> onMessageReceived);
    event Func<VSSPLGMessage, Task> AsyncMessageReceived;
    Task InvokeOnMessageReceived(VSSPLGMessage message);
    
    Task<WebSocketState> GetWebSocketState();
    Task<string> GetVortexDeviceID();
}
