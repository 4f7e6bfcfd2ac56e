/*
 * Declares the SignalR agent connection: start and stop, status, a nullable HubConnection, a
 * subscription check, connect and disconnect events with invokers, an incoming device command
 * event, and sending system events.
 */
using HealthMonitor.Shared.Persistence;
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace HealthMonitor.Core.SignalR;

public interface IHMAgentService
{
    public HubStatus GetStatus();
    public Task StartAgentService();
    public Task StopAgentService();
    public HubConnection? GetHubConnection();
    public Task<bool> IsSubscribe();
    public event Func<Task>? OnConnected;
    public Task InvokeOnConnected();
    public event Func<Task>? OnDisconnected;
    public Task InvokeOnDisconnected();
    public event Func<RelayRequest, Task>? OnDeviceCommandReceived;
    public Task InvokeSystemEvent(OnPremiseSystemEventRequest onPremiseSystemEventRequest);
}

public enum HubStatus
{
    Connected,
    /// <summary>
    /// Online has the same underlying value as Connected, so code cannot tell the two apart.
    /// </summary>
    Online = Connected,
    Reconnected,
    Disconnected
}
