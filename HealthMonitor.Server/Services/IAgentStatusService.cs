/*
 * The Update members take pieces of the on-premises status, system info and login requests, the
 * device ID and the status configuration. SendLogin, SendSystemInfo and SendConnectionStatus take
 * only a cancellation token, so what they send must come from the implementation's state.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Shared.Persistence;
using HealthMonitor.Shared.Persistence.Models;
using System.Threading;

namespace HealthMonitor.Server.Services
{
    public interface IAgentStatusService
    {
        OnPremisesStatusRequest GetOnPremisesStatusRequest();

        void UpdateOnPremisesStatusSubDeviceRequest(List<SubDevice> subDevices);

        void UpdateOnPremisesStatusServiceStatusRequest(ServiceStatus serviceStatus);

        Task ProcessOnPremiseStatusService(StatusConfiguration statusConfiguration, List<NotifyHistory> notifyHistories);

        void UpdateStatusConfiguration(StatusConfiguration statusConfiguration);

        void UpdateOnPremisesSystemInfoRequest(OnPremisesSystemInfoRequest onPremisesSystemInfoRequest);

        void UpdateVortexDeviceId(string vortexDeviceId);

        void UpdateOnPremisesLoginRequest(OnPremisesLoginRequest onPremisesLoginRequest);

        Task ProcessOnPremiseSystemInfoService(
            string name,
            string modelName
            );

        Task SendLogin(
            CancellationToken cancellationToken = default
            );

        Task SendSystemInfo(
            CancellationToken cancellationToken = default
            );

        /// <summary>
        /// Unlike the other Send members, this cancellation token has no default and must be
        /// passed.
        /// </summary>
        Task SendConnectionStatus(
            CancellationToken cancellationToken
            );

        /// <summary>
        /// Returns nothing, so its outcome goes through the passed objects or the implementation's
        /// state.
        /// </summary>
        void GetNVRDeviceStatus(
            SubDevice subDevice,
            DeviceHistory deviceHistory,
            List<NVRInfoHistory> deviceNVRHistories
            );
    }
}
