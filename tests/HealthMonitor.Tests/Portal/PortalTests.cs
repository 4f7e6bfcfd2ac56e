/*
 * Exercises the portal side of the health monitor against one shared PortalHost: reseller sign-in,
 * linking and running the agent over its SignalR hub, the remote-access tunnel client, endpoint
 * lookup, and IPC notifications to a pipe peer. Tests resolve services through host.Get. They
 * check what reached the host's hub through host.Hub.Received, filtered by the device id that
 * LinkAndStartAgent returns. Tests that link an agent stop it and clear the stored connection
 * config afterwards, so the next test starts unlinked.
 */
using System.Net.Http.Json;
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Core.Proxy;
using HealthMonitor.Core.Services;
using HealthMonitor.Core.SignalR;
using HealthMonitor.Shared.Dto;
using HealthMonitor.Shared.Persistence;
using HealthMonitor.Shared.Persistence.Http;
using HealthMonitor.StandIn;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace HealthMonitor.Tests.Portal;

/// <summary>
/// xUnit gives every class in the Portal collection the same PortalHost and runs them one after
/// another, so state left by one test is seen by the next.
/// </summary>
[Collection("Portal")]
public class PortalTests(PortalHost host)
{
    /// <summary>
    /// Upper bound for every awaited event or poll below, so a missing callback fails the test
    /// after ten seconds instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task SignIn_ReadsOrganizations_AndRefusesWrongPassword()
    {
        var hmc = host.Get<IHMCService>();
        var signedIn = await hmc.GetResellerAuthenticateResponse(new AuthenticateRequest { Email = PortalHost.Email, Password = PortalHost.Password });
        Assert.Null(signedIn.error);
        Assert.True(signedIn.hasOrganization);

        var organization = Assert.Single(await hmc.GetResellerOrganizations(signedIn.accessToken, true));
        Assert.Equal(("org-1", "site-1"), (organization.organizationID, Assert.Single(organization.sites).id));

        var refused = await hmc.GetResellerAuthenticateResponse(new AuthenticateRequest { Email = PortalHost.Email, Password = "wrong" });
        // A bad password comes back as an InvalidPassword error with no access token, not as an
        // exception.
        Assert.Equal((ErrorCodeType.InvalidPassword, null), (refused.error?.code, refused.accessToken));
    }

    [Fact]
    public async Task Agent_ConnectsSendsReceivesCommand_AndDisconnects()
    {
        var agent = host.Get<IHMAgentService>();
        var connected = new TaskCompletionSource();
        var disconnected = new TaskCompletionSource();
        var command = new TaskCompletionSource<RelayRequest>();
        // The handlers are attached before the agent starts, so the connected event cannot fire
        // before anyone listens.
        agent.OnConnected += () => { connected.TrySetResult(); return Task.CompletedTask; };
        agent.OnDisconnected += () => { disconnected.TrySetResult(); return Task.CompletedTask; };
        agent.OnDeviceCommandReceived += r => { command.TrySetResult(r); return Task.CompletedTask; };

        Assert.False(await agent.IsSubscribe());
        var deviceId = await host.LinkAndStartAgent();
        await connected.Task.WaitAsync(Wait);
        Assert.True(await agent.IsSubscribe());
        Assert.Equal(HubStatus.Online, agent.GetStatus());

        // As AgentStatusService sends them.
        var hub = agent.GetHubConnection();
        await hub.InvokeAsync("login", new OnPremisesLoginRequest { CallerVersion = "1.2", Port = 8080 });
        await hub.InvokeAsync("systemInfo", new OnPremisesSystemInfoRequest { Name = "vss-1" });
        await hub.InvokeAsync("device-status", new OnPremisesStatusRequest { VortexDeviceId = deviceId, SubDevices = [] });
        await agent.InvokeSystemEvent(new OnPremiseSystemEventRequest { deviceId = "cam-1", type = "OFFLINE" });
        // Received holds hub calls from every test, so filtering by this device id and comparing
        // the sequence checks both the method names and their order; InvokeSystemEvent arrives as
        // system-event.
        Assert.Equal(["login", "systemInfo", "device-status", "system-event"], host.Hub.Received.Where(x => x.DeviceId == deviceId).Select(x => x.Method));
        Assert.Equal("cam-1", host.Hub.Received.Last().Payload.GetProperty("deviceId").GetString());

        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"{host.Url}/standin/hub/command/{deviceId}", new { action = RelayCommands.ExportDebugFile, deviceId = "cam-1", exportType = "cam_report" })).EnsureSuccessStatusCode();
        // The command posted to the host's hub endpoint is pushed to the agent and surfaces as a
        // RelayRequest carrying the same action and export type.
        Assert.Equal((RelayCommands.ExportDebugFile, "cam_report"), ((await command.Task.WaitAsync(Wait)).Action, command.Task.Result.ExportType));

        await agent.StopAgentService();
        await disconnected.Task.WaitAsync(Wait);
        Assert.Equal(HubStatus.Disconnected, agent.GetStatus());
        // Logout drops the device from PortalState.Services; clearing the connection config then
        // leaves the shared host unlinked.
        await host.Get<IHMCService>().LogoutOBMServiceInVPP(deviceId, "uuid-1");
        Assert.False(host.App.Services.GetRequiredService<PortalState>().Services.ContainsKey(deviceId));
        await host.Get<IStoreService>().ClearClientConnectionConfig();
    }

    [Fact]
    public async Task RemoteAccess_DownloadsStartsAndStopsFrpc_TellingTheHub()
    {
        var deviceId = await host.LinkAndStartAgent();
        var frp = host.Get<IFrpClientManager>();
        // The finally block stops the tunnel process and the agent even when an assertion fails,
        // so no frpc process outlives the test.
        try
        {
            Assert.True(await frp.ProcessFrpOTADownload());
            await frp.StartFrpcProcess();
            Assert.True(frp.CheckProcess());
            var on = host.Hub.Received.Last(x => x.DeviceId == deviceId && x.Method == "remoteAccess").Payload;
            Assert.Equal((true, $"https://{deviceId}.tunnel.test"), (on.GetProperty("enabled").GetBoolean(), on.GetProperty("frpUrl").GetString()));
        }
        finally
        {
            await frp.StopFrpcProcess(true);
            await host.Get<IHMAgentService>().StopAgentService();
            await host.Get<IStoreService>().ClearClientConnectionConfig();
        }
        Assert.False(frp.CheckProcess());
        // After stopping, the device's last hub message carries enabled false.
        Assert.False(host.Hub.Received.Last(x => x.DeviceId == deviceId).Payload.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task PortalEndpoint_FromSsm_KeepsItsScheme()
    {
        // With SERVER unset, the endpoint has to come from the host's other configured source and
        // still equal host.Url, scheme included; the finally block restores SERVER for later
        // tests.
        Environment.SetEnvironmentVariable("SERVER", null);
        try
        {
            Assert.Equal(host.Url, await host.Get<IStoreService>().GetHMCEndPoint());
        }
        finally
        {
            Environment.SetEnvironmentVariable("SERVER", host.Url);
        }
    }

    [Fact]
    public async Task NotifyEvent_ReachesThePipePeer_AndWithoutOneStillReturns()
    {
        var peer = host.App.Services.GetRequiredService<PipePeer>();
        // No desktop process on the pipe: the send gives up instead of waiting for one.
        await peer.StopAsync(CancellationToken.None);
        // With the peer stopped, the send is bounded by Wait to show that it completes without a
        // listener.
        using (var scope = host.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IIPCServerService>().SendNotifyEvent(new NotifyEvent { eventType = "Service" }).WaitAsync(Wait);
        }
        await peer.StartAsync(CancellationToken.None);

        await host.Get<IIPCServerService>().SendNotifyEvent(new NotifyEvent { eventType = "Service", eventDescription = "Disconnected from portal" }).WaitAsync(Wait);
        // Delivery to the peer is asynchronous, so its Lines are polled every 20 ms until the
        // description appears or the deadline passes.
        var deadline = DateTime.UtcNow + Wait;
        while (!peer.Lines.Any(x => x.Contains("Description: Disconnected from portal")) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }
        Assert.Contains(peer.Lines, x => x.Contains("EventType: Service, Description: Disconnected from portal"));
    }
}
