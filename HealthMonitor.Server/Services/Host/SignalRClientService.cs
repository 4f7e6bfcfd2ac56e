/*
 * A hosted background service that waits one second, then reads the stored client connection
 * config and, if it holds a device ID and machine UUID, starts the agent service. If the agent's
 * hub connection is then connected, it sends a login request and system info; when remote access
 * is enabled, it also prepares the remote-access client. It then loops until cancellation, running
 * SendPeriodicMessage every 60 seconds. Each pass keeps the remote-access process running, pushes
 * system info and status, or restarts the agent when the hub is disconnected. Scoped services are
 * resolved from a fresh DI scope per pass. The injected agent service and its hub connection are
 * shared across passes and with StopAsync.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Meltalix.Shared.ServiceAPILib.Services;
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Core.Proxy;
using HealthMonitor.Server.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using HealthMonitor.Core.SignalR;
using Meltalix.Shared.Data.Data;
using System.Reflection;
using HealthMonitor.Shared.Persistence;

namespace HealthMonitor.Server.Services.Host;

public class SignalRClientService : BackgroundService
{
    private readonly ILogger<SignalRClientService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _configuration;
    private readonly IHMAgentService hMAgentService;
    private readonly IVSSPluginService _vssPluginService;

    public SignalRClientService(ILogger<SignalRClientService> logger, IServiceProvider serviceProvider, IConfiguration configuration, IHMAgentService hMAgentService, IVSSPluginService vssPluginService)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _configuration = configuration;
        this.hMAgentService = hMAgentService;
        _vssPluginService = vssPluginService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("SignalRClientService is starting.");
        // A stop requested during this pause ends ExecuteAsync with a cancellation exception
        // before any setup runs.
        await Task.Delay(1000, stoppingToken);

        await RunSignalRClientInBackground(stoppingToken);
    }

    /// <summary>
    /// The delay is counted from the end of one pass, so the real period is 60 seconds plus however
    /// long the pass took.
    /// </summary>
    private static int delaySeconds = 60;

    private async Task RunSignalRClientInBackground(CancellationToken stoppingToken)
    {
        // This scope is disposed before the loop starts, so nothing resolved here is reused by
        // later passes.
        using (var scope = _serviceProvider.CreateScope())
        {
            var storeService = scope.ServiceProvider.GetRequiredService<IStoreService>();
            var connectionConfig = await storeService.GetClientConnectionConfig();
            // Setup needs both fields. If either is missing, only the message below is logged, but
            // the periodic loop still runs.
            if (connectionConfig != null && !string.IsNullOrEmpty(connectionConfig.deviceId)
                && !string.IsNullOrEmpty(connectionConfig.machineUUID))
            {
                var agentStatusService = scope.ServiceProvider.GetRequiredService<IAgentStatusService>();
                var vssService = scope.ServiceProvider.GetRequiredService<IVSSService>();
                try
                {
                    _logger.LogInformation("SignalRClientService DeviceId : {deviceId} machineUUID : {machineUUID} start connecting to SignalR Hub.", connectionConfig.deviceId, connectionConfig.machineUUID);
                    // The connection is read only after the start call finishes. If it is not
                    // Connected, no login is sent here, and a later pass restarts the agent only
                    // when the state is Disconnected.
                    await hMAgentService.StartAgentService();
                    var connection = hMAgentService.GetHubConnection();
                    if (connection != null && connection.State == HubConnectionState.Connected)
                    {
                        var configManager = scope.ServiceProvider.GetRequiredService<IConfigManager>();
                        // The local device tree supplies the service version and port for the
                        // login request, and the name and model for system info.
                        HMdeviceTreeResp currentLocalResponse = await vssService.GetLocalHMdeviceTree(configManager.server, true);
                        string callerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        string serviceVersion = currentLocalResponse.version;
                        int port = currentLocalResponse.port;
                        var request = new OnPremisesLoginRequest { CallerVersion= callerVersion, ServiceVersion = serviceVersion, Port = port };
                        // The request is stored on the status service before SendLogin, which
                        // takes only the token and so must find the request already set.
                        agentStatusService.UpdateOnPremisesLoginRequest(request);
                        await agentStatusService.SendLogin(stoppingToken);

                        // system info
                        await agentStatusService.ProcessOnPremiseSystemInfoService(currentLocalResponse.name, currentLocalResponse.model);
                        // System info is built from the device tree first and only then sent.
                        await agentStatusService.SendSystemInfo(stoppingToken);
                    }

                    // This inner try keeps a remote-access failure from reaching the outer catch,
                    // so the two failures are logged with different messages.
                    try
                    {
                        if (connectionConfig.enableRemoteAccess)
                        {
                            var frpClientManager = scope.ServiceProvider.GetRequiredService<IFrpClientManager>();
                            bool downloaded = await frpClientManager.ProcessFrpOTADownload();
                            if (!downloaded)
                            {
                                // When the download reports false, remote access is switched off
                                // so later passes do not keep trying to start the process.
                                await frpClientManager.ToggleRemoteAccess(false);
                                _logger.LogError("Failed to download frp client. Remote access will be disabled.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "SignalRClientService failed to connect to SignalR Hub.");
                    }
                }
                catch (Exception ex)
                {
                    // Failures while starting the agent, logging in or sending system info land
                    // here. Either way, the method still goes on to the periodic loop.
                    _logger.LogError(ex, "Error starting agent service.");
                }
            }
            if (connectionConfig == null || string.IsNullOrEmpty(connectionConfig.deviceId) || string.IsNullOrEmpty(connectionConfig.machineUUID))
            {
                _logger.LogInformation("DeviceId or MachineUUID is not set. SignalRClientService will not start.");
            }
        }

        _logger.LogInformation("SignalRClientService  start sending periodic message.");
        // The delay throws on cancellation, so a stop during the wait ends the loop through that
        // exception rather than the condition.
        while (!stoppingToken.IsCancellationRequested)
        {
            await SendPeriodicMessage(stoppingToken);
            await Task.Delay(TimeSpan.FromSeconds(delaySeconds), stoppingToken);
        }
    }

    private async Task SendPeriodicMessage(CancellationToken stoppingToken)
    {
        // Every exception in a pass, including cancellation raised by the sends, is logged here,
        // so a failed pass never ends the loop.
        try
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                var frpClientManager = scope.ServiceProvider.GetRequiredService<IFrpClientManager>();
                var storeService = scope.ServiceProvider.GetRequiredService<IStoreService>();
                var connectionConfig = await storeService.GetClientConnectionConfig();
                // Unlike startup, a pass needs only the device ID, not the machine UUID.
                if (connectionConfig != null && !string.IsNullOrEmpty(connectionConfig.deviceId))
                {
                    // The process is started again whenever remote access is enabled and
                    // CheckProcess returns false.
                    if (connectionConfig != null && connectionConfig.enableRemoteAccess && !frpClientManager.CheckProcess())
                    {
                        await frpClientManager.StartFrpcProcess();
                    }
                    
                    var connection = hMAgentService.GetHubConnection();
                    // While connected, system info is rebuilt and sent on every pass before the
                    // status.
                    if (connection != null && connection.State == HubConnectionState.Connected)
                    {
                        var configManager = scope.ServiceProvider.GetRequiredService<IConfigManager>();
                        HMdeviceTreeResp currentLocalResponse = await scope.ServiceProvider.GetRequiredService<IVSSService>().GetLocalHMdeviceTree(configManager.server, true);

                        // Process system info every time
                        var settingRepository = scope.ServiceProvider.GetRequiredService<HealthMonitor.LocalStorage.Repository.ISettingRepository>();
                        // system info
                        var agentStatusService = scope.ServiceProvider.GetRequiredService<IAgentStatusService>();
                        await agentStatusService.ProcessOnPremiseSystemInfoService(currentLocalResponse.name, currentLocalResponse.model);
                        await agentStatusService.SendSystemInfo(stoppingToken);

                        // last minutes noity history
                        var statusConfigurations = await settingRepository.GetStatusConfiguration();
                        // The history window ends now and starts MinimalStatusMinutes back in
                        // local time. For example, with 5 it covers histories from now minus 5
                        // minutes.
                        var lastMinutesNotifyHistory = await settingRepository.GetAllNotifyHistories(DateTime.Now.AddMinutes(-statusConfigurations.MinimalStatusMinutes));
                        await agentStatusService.ProcessOnPremiseStatusService(statusConfigurations, lastMinutesNotifyHistory);
                        var request = agentStatusService.GetOnPremisesStatusRequest();

                        // SendConnectionStatus runs after ProcessOnPremiseStatusService, which
                        // builds the status from the configuration and recent histories.
                        await agentStatusService.SendConnectionStatus(stoppingToken);
                    }
                    else if (connection != null && connection.State == HubConnectionState.Disconnected)
                    {
                        _logger.LogInformation("Reconnecting to SignalR Hub.");
                        await hMAgentService.StartAgentService();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending periodic message.");
        }
    }

    /// <summary>
    /// Ends the loop of ExecuteAsync, then stops and disposes the hub connection before stopping
    /// the remote access process.
    /// </summary>
    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("SignalRClientService is stopping.");
        // Waiting on the base call first lets the loop end before the connection and process it
        // uses are torn down.
        await base.StopAsync(stoppingToken);
        using (var scope = _serviceProvider.CreateScope())
        {
            // The connection comes from the shared agent service, not the scope. The scope is
            // needed only for the remote-access manager.
            var connection = hMAgentService.GetHubConnection();
            if (connection != null)
            {
                // The connection is stopped before it is disposed, and both steps use the token
                // passed to StopAsync.
                await connection.StopAsync(stoppingToken);
                await connection.DisposeAsync();
            }

            var frpClientManager = scope.ServiceProvider.GetRequiredService<IFrpClientManager>();
            await frpClientManager.StopFrpcProcess(false);
        }
    }
}
