/*
 * Builds the current sub-device list asynchronously from device history and NVR information
 * history records.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Shared.Persistence.Models;

namespace HealthMonitor.Server.Services
{
    public interface IAgentReportService
    {
        Task<List<SubDevice>> GetCurrentSubDeviceList(
            List<DeviceHistory> deviceHistories,
            List<NVRInfoHistory> nVRInfoHistories);
    }
}
