/*
 * For one node UID, asynchronously checks for device status changes or NVR login error events.
 * Each check returns a notification status together with the related history records.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Shared.Dto;

namespace HealthMonitor.Server.Services
{
    public interface INotifyService
    {
        Task<(
            NotificationStatus notificationStatus,
            List<DeviceHistory> deviceHistories
            )> CheckDeviceStatusChange(string nodeUID);

        Task<(
            NotificationStatus notificationStatus,
            List<NVRInfoHistory> nVRInfoHistories
            )> CheckNVRLoginErrorEvent(string nodeUID);
    }
}
