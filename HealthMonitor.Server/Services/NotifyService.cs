/*
 * Decides, from history records stored in the last three minutes, whether a device or an NVR has
 * changed in a way worth notifying about. Each check loads the records for one nodeUID from its
 * repository, keeps the two newest, compares them, and returns NotificationStatus flags together
 * with the records it used. Both checks catch and log any exception and then return whatever
 * status and list they had reached, so callers never see the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Shared.Dto;
using Microsoft.Extensions.Logging;
using Meltalix.Shared.Data.Data;



namespace HealthMonitor.Server.Services;

public class NotifyService : INotifyService
{
    private readonly ILogger<NotifyService> _logger;
    private IDeviceHistoryRepository deviceHistoryRepository;
    private IConfigManager configManager;
    private IPoERepository PoERepository;
    private INVRHistoryRepository NVRHistoryRepository;
    private ISystemInfoHistoryRepository systemInfoRepository;

    public NotifyService(ILogger<NotifyService> logger, IDeviceHistoryRepository deviceHistoryRepository,
        IConfigManager configManager, IPoERepository PoERepository,
        INVRHistoryRepository NVRHistoryRepository, ISystemInfoHistoryRepository systemInfoRepository)
    {
        _logger = logger;
        this.deviceHistoryRepository = deviceHistoryRepository;
        this.configManager = configManager;
        this.PoERepository = PoERepository;
        this.NVRHistoryRepository = NVRHistoryRepository;
        this.systemInfoRepository = systemInfoRepository;
    }

    public async Task<(NotificationStatus notificationStatus, List<DeviceHistory> deviceHistories)> CheckDeviceStatusChange(string nodeUID)
    {
        NotificationStatus status = NotificationStatus.None;
        List<DeviceHistory> deviceHistories = [];
        try
        {
            // The window is the three minutes up to the local time of the call. With fewer than
            // two records in it, the result is None and the list is returned untrimmed.
            var startTime = DateTime.Now.AddMinutes(-3);
            var endTime = DateTime.Now;
            deviceHistories = await deviceHistoryRepository.GetDeviceHistoriesByTimeRange(new VSSDevice() { nodeUID = nodeUID }, startTime, endTime);
            if (deviceHistories.Count >= 2)
            {
                // After sorting by CreatedAt descending, the first element is the newest record
                // and the last is the one before it.
                deviceHistories = deviceHistories.OrderByDescending(x => x.CreatedAt).Take(2).ToList();
                if (deviceHistories.FirstOrDefault().connected != deviceHistories.LastOrDefault().connected)
                {
                    status |= NotificationStatus.StatusChange;
                }
                // Recover or Offline is added whenever two records exist, even when nothing
                // changed, so callers need StatusChange to recognise a real transition. For
                // example, older disconnected and newest connected gives StatusChange | Recover,
                // while both connected gives Recover alone.
                if (deviceHistories.FirstOrDefault().connected)
                {
                    status |= NotificationStatus.Recover;
                }
                else
                {
                    status |= NotificationStatus.Offline;
                }
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CheckDeviceStatusChange encountered an exception: " + ex.Message);
        }

        return (status, deviceHistories);
    }



    public async Task<(NotificationStatus notificationStatus, List<NVRInfoHistory> nVRInfoHistories)> CheckNVRLoginErrorEvent(string nodeUID)
    {
        NotificationStatus status = NotificationStatus.None;
        List<NVRInfoHistory> deviceHistories = [];
        try
        {
            var startTime = DateTime.Now.AddMinutes(-3);
            var endTime = DateTime.Now;
            deviceHistories = await NVRHistoryRepository.GetNVRHistoriesByTimeRange(new VSSDevice() { nodeUID = nodeUID }, startTime, endTime);
            if (deviceHistories.Count >= 2)
            {
                deviceHistories = deviceHistories.OrderByDescending(x => x.CreatedAt).Take(2).ToList();
                // Login counts are compared only when both records have the same isOnline value,
                // so a change in online state yields None here. For example, newest 3 local + 1
                // web = 4 and previous 2 + 1 = 3 give StatusChange.
                if (deviceHistories.FirstOrDefault().isOnline == deviceHistories.LastOrDefault().isOnline)
                {
                    var firstloginValue = deviceHistories.FirstOrDefault().respStats.cyberSecurity.localPasswordErrors + deviceHistories.FirstOrDefault().respStats.cyberSecurity.webPasswordErrors;
                    var lastestLoginValue = deviceHistories.LastOrDefault().respStats.cyberSecurity.localPasswordErrors + deviceHistories.LastOrDefault().respStats.cyberSecurity.webPasswordErrors;

                    if (firstloginValue != lastestLoginValue)
                    {
                        status |= NotificationStatus.StatusChange;
                    }

                }
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CheckNVRLoginErrorEvent encountered an exception: " + ex.Message);
        }

        return (status, deviceHistories);
    }

}
