/*
 * Keeps an on-premises agent's status, login and system-info payloads in static fields and pushes
 * them to a SignalR hub. ProcessOnPremiseStatusService reads local CPU, memory, network and TCP
 * session figures from the performance service and sets the alert flags of the status payload
 * against configured thresholds. ProcessOnPremiseSystemInfoService builds a fresh system-info
 * payload from the network interfaces. The Update methods replace payload parts from outside, and
 * the Send methods read the static fields and invoke the hub methods "login", "systemInfo" and
 * "device-status" on the connection from the agent service. Errors in these methods are logged and
 * swallowed rather than rethrown.
 */
using HealthMonitor.Core.SignalR;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Shared.Dto.System;
using HealthMonitor.Shared.Dto.SystemInfo;
using HealthMonitor.Shared.Persistence;
using HealthMonitor.Shared.Persistence.Models;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.SignalR.Client;

namespace HealthMonitor.Server.Services;

public class AgentStatusService: IAgentStatusService
{
    /// <summary>
    /// These payloads are static, so every instance shares them; the login request is not set by
    /// the constructor and stays null until UpdateOnPremisesLoginRequest runs.
    /// </summary>
    private static OnPremisesStatusRequest _onPremisesStatusRequest;
    private static OnPremisesLoginRequest _onPremisesLoginRequest;
    private static OnPremisesSystemInfoRequest _onPremisesSystemInfoRequest;
    /// <summary>
    /// Null until UpdateStatusConfiguration or ProcessOnPremiseStatusService stores one;
    /// GetNVRDeviceStatus reads it, and a null there throws and is logged.
    /// </summary>
    private static StatusConfiguration _statusConfiguration;
    private readonly ILogger<AgentStatusService> _logger;
    private readonly IPerformanceService _performanceService;
    private readonly IHMAgentService _hmAgentService;

    public AgentStatusService(ILogger<AgentStatusService> logger, IPerformanceService performanceService, IHMAgentService hMAgentService)
    {
        _logger = logger;
        // Constructing an instance replaces the shared status and system-info payloads, dropping
        // any sub-devices, device id or flags stored earlier; all flags restart as false.
        _onPremisesStatusRequest = new OnPremisesStatusRequest();
        _onPremisesSystemInfoRequest = new OnPremisesSystemInfoRequest();
        _onPremisesStatusRequest.serviceStatus = new ServiceStatus()
        {
            DiskFailed = false,
            NetworkHigh = false,
            NetworkSessionHigh = false,
            Offline = false,
            ServerCpuHigh = false,
            ServerLoginFailed = false,
            ServerMemoryHigh = false,
            SmartError = false
        };
        _performanceService = performanceService;
        _hmAgentService = hMAgentService;
    }

    public OnPremisesStatusRequest GetOnPremisesStatusRequest()
    {
        return _onPremisesStatusRequest;
    }
    
    public void UpdateStatusConfiguration(StatusConfiguration statusConfiguration)
    {
        _statusConfiguration = statusConfiguration;
    }
    
    /// <summary>
    /// Stores the configuration, then recomputes the CPU, memory, network, login and session flags
    /// on the current status payload. Comparisons are strict, so a value equal to its threshold is
    /// not high. An exception partway leaves earlier flags updated and later ones at their previous
    /// values.
    /// </summary>
    public async Task ProcessOnPremiseStatusService(StatusConfiguration statusConfiguration, List<NotifyHistory> notifyHistories)
    {
        try
        {
            _statusConfiguration = statusConfiguration;
            var currentOnPremiseStatus = _onPremisesStatusRequest.serviceStatus;
        
            var cpuStatus = await _performanceService.GetLocalCPUStatus();
            if (cpuStatus.Value > _statusConfiguration.CPUAlertThreshold)
            {
                currentOnPremiseStatus.ServerCpuHigh = true;
            }
            else
            {
                currentOnPremiseStatus.ServerCpuHigh = false;
            }

            var memoryStatus = await _performanceService.GetLocalMemoryStatus();
            if (memoryStatus.UsagePercentValue > _statusConfiguration.MemoryAlertThreshold)
            {
                currentOnPremiseStatus.ServerMemoryHigh = true;
            }
            else
            {
                currentOnPremiseStatus.ServerMemoryHigh = false;
            }

            var networkStatus = await _performanceService.GetLocalNetworkStatuses();
            // One interface above the threshold is enough; an empty interface list clears the
            // flag.
            if (networkStatus.Any(x => x.NetworkUsagePercent > _statusConfiguration.NetWorkUsageAlertThreshold))
            {
                currentOnPremiseStatus.NetworkHigh = true;
            }
            else
            {
                currentOnPremiseStatus.NetworkHigh = false;
            }

            // Any LoginError entry in the supplied history sets the flag; an empty history clears
            // it.
            var loginError = notifyHistories.Any(x => x.EventType == EventType.LoginError);
            if (loginError)
            {
                currentOnPremiseStatus.ServerLoginFailed = true;
            }
            else
            {
                currentOnPremiseStatus.ServerLoginFailed = false;
            }

            var sessionStatus = await _performanceService.GetSessionStatus();

            // The session limit grows with online level-one devices. Example:
            // NetworkSessionDefaultMin 50, two cameras at a camera threshold of 10 and one server
            // at a server threshold of 20 give 50 + 20 + 20 = 90, so 91 TCP connections set the
            // flag and 90 do not.
            if (sessionStatus.TotalTCPConnections >
                _statusConfiguration.NetworkSessionDefaultMin +
                GetLevelOneOnlineCameraAndServerDeivceConnection())
            {
                currentOnPremiseStatus.NetworkSessionHigh = true;
            }
            else
            {
                currentOnPremiseStatus.NetworkSessionHigh = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ProcessOnPremiseStatusService Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// Counts connected devices whose Name contains no '/' and weights cameras and servers by their
    /// per-device thresholds; devices in neither type list add nothing. If SubDevices is null the
    /// query throws, the error is logged and 0 is returned, so the session limit falls back to
    /// NetworkSessionDefaultMin alone.
    /// </summary>
    private int GetLevelOneOnlineCameraAndServerDeivceConnection()
    {
        try
        {
            var subDevices = _onPremisesStatusRequest.SubDevices;
            var level1Devices = subDevices.Where(x => x.Name.Split('/').Length == 1 && x.Connected).ToList();
            var level1ServerDevices = level1Devices.Where(x => Meltalix.Shared.Data.Dto.DeviceTypeDefine.ServerList.Contains(x.DeviceType)).ToList();
            var level1CameraDevices = level1Devices.Where(x => Meltalix.Shared.Data.Dto.DeviceTypeDefine.CameraList.Contains(x.DeviceType)).ToList();
            return level1CameraDevices.Count * _statusConfiguration.NetworkSessionCameraDefaultThreshold + level1ServerDevices.Count * _statusConfiguration.NetworkSessionServerDefaultThreshold;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetLevelOneOnlineCameraAndServerDeivce Exception :" + ex.Message);
        }

        return 0;
    }
    
    /// <summary>
    /// Each call builds a new payload and replaces the shared one, so fields not set here are not
    /// carried over from the previous payload.
    /// </summary>
    public async Task ProcessOnPremiseSystemInfoService(string name,string modelName)
    {
        try
        {
            var inputSystemInfoRequest = new OnPremisesSystemInfoRequest();
            inputSystemInfoRequest.Name = name;
            inputSystemInfoRequest.ModelName = modelName;
            
            var networkStatuses = await _performanceService.GetLocalNetworkStatuses();
            if(networkStatuses != null)
            {
                inputSystemInfoRequest.IpAddressList = networkStatuses.Select(x => x.IpAddress).ToList();
                // The null-forgiving operator only silences the compiler warning; null MAC
                // addresses still go into the list.
                inputSystemInfoRequest.MacAddressList = networkStatuses.Select(x => x.MacAddress!).ToList();
            }
            
            UpdateOnPremisesSystemInfoRequest(inputSystemInfoRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ProcessOnPremiseSystemInfoService Exception :" + ex.Message);
        }
    }
    
    public void UpdateOnPremisesSystemInfoRequest(OnPremisesSystemInfoRequest onPremisesSystemInfoRequest)
    {
        _onPremisesSystemInfoRequest = onPremisesSystemInfoRequest;
    }

    /// <summary>
    /// Does nothing until a login request has been stored; failures from the hub call are logged.
    /// </summary>
    public async Task SendLogin(CancellationToken cancellationToken)
    {
        try
        {
            if(_onPremisesLoginRequest != null)
            {
                var hubConnection = _hmAgentService.GetHubConnection();
                await hubConnection.InvokeAsync("login", _onPremisesLoginRequest, cancellationToken);
                _logger.LogInformation("login message sent successfully.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendLogin Exception :" + ex.Message);
        }
    }

    public async Task SendSystemInfo(CancellationToken cancellationToken)
    {
        try
        {
            if(_onPremisesSystemInfoRequest != null)
            {
                var hubConnection = _hmAgentService.GetHubConnection();
                await hubConnection.InvokeAsync("systemInfo", _onPremisesSystemInfoRequest, cancellationToken);
                _logger.LogInformation("system info message sent successfully.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendSystemInfo Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// The hub connection is fetched before the payload check, so a failure there is logged even
    /// when nothing would be sent. Sending waits until sub-devices have been supplied through
    /// UpdateOnPremisesStatusSubDeviceRequest.
    /// </summary>
    public async Task SendConnectionStatus(CancellationToken cancellationToken)
    {
        try
        {
            var hubConnection = _hmAgentService.GetHubConnection();
            if (_onPremisesStatusRequest != null && _onPremisesStatusRequest.SubDevices != null)
            {
                await hubConnection.InvokeAsync("device-status", _onPremisesStatusRequest, cancellationToken);
                _logger.LogInformation("connection status message sent successfully.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendConnectionStatus Exception :" + ex.Message);
        }
    }
    
    public void UpdateOnPremisesLoginRequest(OnPremisesLoginRequest onPremisesLoginRequest)
    {
        _onPremisesLoginRequest = onPremisesLoginRequest;
    }

    /// <summary>
    /// Replaces the flags object; later ProcessOnPremiseStatusService calls update this new object.
    /// </summary>
    public void UpdateOnPremisesStatusServiceStatusRequest(ServiceStatus serviceStatus)
    {
        _onPremisesStatusRequest.serviceStatus = serviceStatus;
    }
    
    public void UpdateOnPremisesStatusSubDeviceRequest(List<SubDevice> subDevices)
    {
        _onPremisesStatusRequest.SubDevices = subDevices;
    }

    /// <summary>
    /// Sets an NVR sub-device's CPU, memory and login flags in its Status from the NVR history.
    /// Flags are touched only when the history is non-empty, deviceHistory is not null and the
    /// newest entry by CreatedAt reports online; otherwise they keep their previous values.
    /// </summary>
    public void GetNVRDeviceStatus(SubDevice subDevice, DeviceHistory deviceHistory, List<NVRInfoHistory> deviceNVRHistories)
    {
        try
        {
            DateTime minTime = DateTime.Now.AddMinutes(_statusConfiguration.MinimalStatusMinutes);
            if (deviceNVRHistories != null && deviceNVRHistories.Any())
            {
                var lastNVRinfo = deviceNVRHistories.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                if (deviceHistory != null && lastNVRinfo.isOnline)
                {
                    if (lastNVRinfo.respStats.cpuUsage.usagePercentage > _statusConfiguration.CPUAlertThreshold)
                    {
                        subDevice.Status.ServerCpuHigh = true;
                    }
                    else
                    {
                        subDevice.Status.ServerCpuHigh = false;
                    }
                    // Memory percent is used over total times 100, checked against the same
                    // threshold as the local server's memory.
                    var lastMemoryPercent = lastNVRinfo.respStats.memoryUsage.used/lastNVRinfo.respStats.memoryUsage.total*100;
                    if (lastMemoryPercent > _statusConfiguration.MemoryAlertThreshold)
                    {
                        subDevice.Status.ServerMemoryHigh = true;
                    }
                    else
                    {
                        subDevice.Status.ServerMemoryHigh = false;
                    }   
                    // A login failure means the error counters moved within the supplied history:
                    // local counts 3, 3, 5 give min 3 and max 5 and set the flag. Entries with no
                    // stats count as 0, so one such entry beside non-zero counts also sets it.
                    var MinLocalPasswordErrors = deviceNVRHistories.Min(x => x.respStats?.cyberSecurity?.localPasswordErrors ?? 0);
                    var MaxLocalPasswordErrors = deviceNVRHistories.Max(x => x.respStats?.cyberSecurity?.localPasswordErrors ?? 0);
                    var MinWebPasswordErrors = deviceNVRHistories.Min(x => x.respStats?.cyberSecurity?.webPasswordErrors ?? 0);
                    var MaxWebPasswordErrors = deviceNVRHistories.Max(x => x.respStats?.cyberSecurity?.webPasswordErrors ?? 0);
                    if(MinLocalPasswordErrors < MaxLocalPasswordErrors || MinWebPasswordErrors  < MaxWebPasswordErrors)
                    {
                        subDevice.Status.ServerLoginFailed = true;
                    }
                    else
                    {
                        subDevice.Status.ServerLoginFailed = false;
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting NVR device status");
        }
    }

    /// <summary>
    /// Stored on the shared status payload sent by SendConnectionStatus; constructing a new
    /// instance clears it.
    /// </summary>
    public void UpdateVortexDeviceId(string vortexDeviceId)
    {
        _onPremisesStatusRequest.VortexDeviceId = vortexDeviceId;
    }
}
