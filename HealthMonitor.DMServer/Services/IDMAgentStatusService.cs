/*
 * Declares the contract for a DM agent status service. It supplies the DM port (asynchronously)
 * and credentials, and offers get/update pairs for on-premises status, system-info and login
 * request objects. It builds a sub-device list from device and NVR histories and sends login,
 * connection-status and system-info messages under a cancellation token. It also tracks a task
 * state per device id.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Shared.Persistence;
using HealthMonitor.Shared.Persistence.Models;

namespace HealthMonitor.DMServer.Services;

public interface IDMAgentStatusService
{
    Task<int> GetDMPort();
    (string Username, string Password) GetDMCredentials();
    OnPremisesStatusRequest GetOnPremisesStatusRequest();
    void UpdateOnPremisesStatusSubDeviceRequest(List<SubDevice> subDevices);
    void UpdateOnPremisesStatusServiceStatusRequest(ServiceStatus serviceStatus);
    OnPremisesSystemInfoRequest GetOnPremisesSystemInfoRequest();
    void UpdateOnPremisesSystemInfoRequest(OnPremisesSystemInfoRequest onPremisesSystemInfoRequest);
    OnPremisesLoginRequest GetOnPremisesLoginRequest();
    void UpdateOnPremisesLoginRequest(OnPremisesLoginRequest onPremisesLoginRequest);
    void UpdateStatusConfiguration(StatusConfiguration statusConfiguration);
    Task ProcessOnPremiseSystemInfoService(string name, string modelName);
    Task<List<SubDevice>> GetCurrentSubDeviceList(List<DeviceHistory> deviceHistories, List<NVRInfoHistory> nVRInfoHistories);
    Task ProcessOnPremiseStatusService(StatusConfiguration statusConfiguration);
    Task SendConnectionStatus(CancellationToken cancellationToken);
    Task SendLogin(CancellationToken cancellationToken);
    Task SendSystemInfo(CancellationToken cancellationToken);
    Task SyncSystemInfo(CancellationToken cancellationToken, string name, string modelName);
    /// <summary>
    /// The three device-state members share one key, a device id string, so the id passed to Set
    /// must match the ones later passed to Get and Clear.
    /// </summary>
    void SetDeviceTaskState(string deviceId, DeviceTaskState state);
    DeviceTaskState GetDeviceTaskStateOrDefault(string deviceId);
    bool ClearDeviceTaskState(string deviceId);
}
