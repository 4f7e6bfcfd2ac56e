/*
 * Keeps a single SignalR hub connection to the portal for this device and fans its traffic out to
 * subscribers. StartAgentService builds and starts the connection from the stored device identity,
 * routes incoming device commands to every OnDeviceCommandReceived handler in turn, and reports
 * through _status and the OnConnected event. StopAgentService and a dropped link both end in the
 * Closed handler, which raises OnDisconnected. InvokeSystemEvent sends outward only over a live
 * connection. The builder sets up no automatic reconnect, so after a drop the connection stays
 * Disconnected until StartAgentService runs again.
 */
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Shared.Persistence;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace HealthMonitor.Core.SignalR;

/// <summary>
/// One hub connection for the process (register as a singleton). It goes to GetHMCEndPoint() plus
/// HubPath and names this device by the stored deviceId and machineUUID in the query string.
/// </summary>
public class HMAgentService : IHMAgentService
{
    public const string HubPath = "/hubs/agent";
    /// <summary>
    /// Hub method for InvokeSystemEvent, in the same style as "device-status".
    /// </summary>
    public const string SystemEventMethod = "system-event";

    private readonly ILogger<HMAgentService> _logger;
    private readonly IStoreService _storeService;
    /// <summary>
    /// Null before the first start and after StopAgentService; otherwise it holds the last
    /// connection built, even one whose start failed.
    /// </summary>
    private HubConnection? _hubConnection;
    /// <summary>
    /// The status reported to callers, kept apart from the connection's own State and changed only
    /// by start, stop and the Closed handler.
    /// </summary>
    private HubStatus _status = HubStatus.Disconnected;

    public event Func<Task>? OnConnected;
    public event Func<Task>? OnDisconnected;
    public event Func<RelayRequest, Task>? OnDeviceCommandReceived;

    public HMAgentService(ILogger<HMAgentService> logger, IStoreService storeService)
    {
        _logger = logger;
        _storeService = storeService;
    }

    public HubStatus GetStatus()
    {
        return _status;
    }

    public HubConnection? GetHubConnection()
    {
        return _hubConnection;
    }

    public async Task<bool> IsSubscribe()
    {
        var connectionConfig = await _storeService.GetClientConnectionConfig();
        return !string.IsNullOrEmpty(connectionConfig?.deviceId);
    }

    /// <summary>
    /// Builds a new connection for the stored device unless one is already open. A failed start is
    /// logged and leaves the connection Disconnected, so the caller's periodic loop starts it
    /// again.
    /// </summary>
    public async Task StartAgentService()
    {
        try
        {
            // Connecting, Connected and Reconnecting all count as open, so a second call while a
            // start is in progress returns without building another connection.
            if (_hubConnection != null && _hubConnection.State != HubConnectionState.Disconnected)
            {
                return;
            }
            var connectionConfig = await _storeService.GetClientConnectionConfig();
            if (string.IsNullOrEmpty(connectionConfig?.deviceId))
            {
                _logger.LogWarning("StartAgentService: no deviceId stored.");
                return;
            }
            // Any connection still held here is Disconnected; it is disposed before being replaced
            // so its handlers no longer fire.
            if (_hubConnection != null)
            {
                await _hubConnection.DisposeAsync();
            }
            // A trailing slash on the endpoint is trimmed so the path joins with exactly one
            // slash; both ids are escaped, so a space becomes %20, and a null machineUUID is sent
            // as an empty value.
            var hubUrl = (await _storeService.GetHMCEndPoint()).TrimEnd('/') + HubPath
                + $"?deviceId={Uri.EscapeDataString(connectionConfig.deviceId)}&machineUUID={Uri.EscapeDataString(connectionConfig.machineUUID ?? "")}";
            var hubConnection = new HubConnectionBuilder().WithUrl(hubUrl).Build();
            hubConnection.On<RelayRequest>(RelayCommands.DeviceCommand, async relayRequest =>
            {
                _logger.LogInformation("Device command received: {Action} {DeviceId}", relayRequest.Action, relayRequest.DeviceId);
                // Handlers run one after another, each awaited in turn; one that throws stops the
                // rest for that command.
                foreach (var handler in OnDeviceCommandReceived?.GetInvocationList().Cast<Func<RelayRequest, Task>>() ?? [])
                {
                    await handler(relayRequest);
                }
            });
            // Fires on a drop and on StopAsync, and runs the OnDisconnected handlers after the
            // status has flipped.
            hubConnection.Closed += async ex =>
            {
                _logger.LogWarning(ex, "Hub connection closed.");
                _status = HubStatus.Disconnected;
                await InvokeOnDisconnected();
            };
            // Assigned before StartAsync, so a connection whose start throws is still held and
            // gets disposed on the next attempt.
            _hubConnection = hubConnection;
            await hubConnection.StartAsync();
            _status = HubStatus.Connected;
            _logger.LogInformation("Hub connection started: {HubUrl}", hubUrl);
            await InvokeOnConnected();
        }
        catch (Exception ex)
        {
            _status = HubStatus.Disconnected;
            _logger.LogError(ex, "StartAgentService Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// Stopping raises OnDisconnected through the connection's Closed event.
    /// </summary>
    public async Task StopAgentService()
    {
        try
        {
            if (_hubConnection != null)
            {
                await _hubConnection.StopAsync();
                await _hubConnection.DisposeAsync();
                _hubConnection = null;
            }
            _status = HubStatus.Disconnected;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "StopAgentService Exception :" + ex.Message);
        }
    }

    public async Task InvokeOnConnected()
    {
        // GetInvocationList is needed because invoking a multicast Func<Task> directly would await
        // only the last handler's task; here each handler is awaited in subscription order.
        foreach (var handler in OnConnected?.GetInvocationList().Cast<Func<Task>>() ?? [])
        {
            await handler();
        }
    }

    public async Task InvokeOnDisconnected()
    {
        foreach (var handler in OnDisconnected?.GetInvocationList().Cast<Func<Task>>() ?? [])
        {
            await handler();
        }
    }

    /// <summary>
    /// Sent only while connected; failures are logged, so the callers' own work goes on.
    /// </summary>
    public async Task InvokeSystemEvent(OnPremiseSystemEventRequest onPremiseSystemEventRequest)
    {
        try
        {
            // Only the Connected state counts, so Connecting or Reconnecting also drop the event
            // with a warning.
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogWarning("InvokeSystemEvent: hub not connected, event {Type} of {DeviceId} not sent.", onPremiseSystemEventRequest.type, onPremiseSystemEventRequest.deviceId);
                return;
            }
            // InvokeAsync waits for the hub's reply, so an error raised by the hub surfaces here
            // and is logged.
            await _hubConnection.InvokeAsync(SystemEventMethod, onPremiseSystemEventRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "InvokeSystemEvent Exception :" + ex.Message);
        }
    }
}
