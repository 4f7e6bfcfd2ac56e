// Stand-in for the partner portal's SignalR hub that the agent (HMAgentService) connects to, at
// StandIn:PortalHubPath (default /hubs/agent) with ?deviceId=..&machineUUID=.. of a registered
// service. It records every message the agent sends (GET /standin/hub/received) and sends a
// device command to a connected agent on POST /standin/hub/command/{deviceId} (the body is the
// command).
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace HealthMonitor.StandIn;

public record HubMessage(string Method, string DeviceId, JsonElement Payload, DateTime ReceivedAt);

public class AgentHubRecord
{
    public ConcurrentQueue<HubMessage> Received { get; } = new();
    public ConcurrentDictionary<string, string> Connected { get; } = new();
}

public class AgentHub(PortalState portal, AgentHubRecord record) : Hub
{
    public override async Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()!.Request.Query;
        var deviceId = query["deviceId"].ToString();
        if (!portal.Services.TryGetValue(deviceId, out var service) || (string)service["machineUUID"]! != query["machineUUID"].ToString())
        {
            Console.WriteLine($"[hub] refused unknown device {deviceId}");
            Context.Abort();
            return;
        }
        record.Connected[Context.ConnectionId] = deviceId;
        await Groups.AddToGroupAsync(Context.ConnectionId, deviceId);
        Console.WriteLine($"[hub] {deviceId} connected");
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (record.Connected.TryRemove(Context.ConnectionId, out var deviceId))
        {
            Console.WriteLine($"[hub] {deviceId} disconnected");
        }
        return Task.CompletedTask;
    }

    private void Record(string method, JsonElement payload)
    {
        record.Connected.TryGetValue(Context.ConnectionId, out var deviceId);
        record.Received.Enqueue(new HubMessage(method, deviceId ?? "", payload, DateTime.UtcNow));
        Console.WriteLine($"[hub] {method} from {deviceId}: {payload}");
    }

    [HubMethodName("login")]
    public void Login(JsonElement request) => Record("login", request);

    [HubMethodName("systemInfo")]
    public void SystemInfo(JsonElement request) => Record("systemInfo", request);

    [HubMethodName("device-status")]
    public void DeviceStatus(JsonElement request) => Record("device-status", request);

    [HubMethodName("remoteAccess")]
    public void RemoteAccess(JsonElement request) => Record("remoteAccess", request);

    [HubMethodName("system-event")]
    public void SystemEvent(JsonElement request) => Record("system-event", request);
}

public static class AgentHubStandIn
{
    // The hub-to-agent method name, as RelayCommands.DeviceCommand names it.
    private const string DeviceCommand = "device_command";

    public static void MapAgentHub(this WebApplication app, IConfiguration config)
    {
        app.MapHub<AgentHub>(config["StandIn:PortalHubPath"] ?? "/hubs/agent");
        var record = app.Services.GetRequiredService<AgentHubRecord>();
        app.MapGet("/standin/hub/received", () => Results.Json(record.Received));
        app.MapPost("/standin/hub/command/{deviceId}", async (string deviceId, JsonElement command, IHubContext<AgentHub> hub) =>
        {
            if (!record.Connected.Values.Contains(deviceId))
            {
                return Results.NotFound();
            }
            await hub.Clients.Group(deviceId).SendAsync(DeviceCommand, command);
            return Results.Ok();
        });
    }
}
