/*
 * Declares the server's reporting contract: query device, system-info and PoE switch histories
 * through a shared ReportExploreFilter, list VSS devices and PoE switches, build report strings
 * from history lists, and send notification mails. Every member returns a Task except the
 * synchronous GetDescription and GetEventTime overloads.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Shared.Dto.SystemInfo;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Server.Services
{
    public interface IReportService
    {
        Task<List<DeviceHistory>> QueryDeviceHistories(ReportExploreFilter reportExploreFilter);
        /// <summary>
        /// Both device-list methods return the same VSSDevice type, so callers can switch between
        /// the history-based and local source.
        /// </summary>
        Task<List<VSSDevice>> GetVSSDeviceFromHistory();
        Task<List<VSSDevice>> GetVSSDeviceFromLocal();
        /// <summary>
        /// GetDescription and GetEventTime are overloaded for NotifyHistory and SystemEvent, giving
        /// both record kinds one text-and-time accessor pair.
        /// </summary>
        string GetDescription(NotifyHistory notifyHistory);
        DateTime GetEventTime(SystemEvent notifyHistory);
        string GetDescription(SystemEvent notifyHistory);
        DateTime GetEventTime(NotifyHistory notifyHistory);
        Task<string> GenerateDeviceReport(List<DeviceHistory> deviceHistories, ReportDataType reportDataType);
        Task<string> GenerateSystemInfoReport(List<SystemInfoHistory> deviceHistories, SystemInfoType systemInfoType);
        Task<string> GeneratePoESwitchReport(List<PoEInfoHistory> deviceHistories);
        Task<List<Meltalix.Shared.Data.Models.PoESwitch>> GetPoESwitch();
        Task<List<SystemInfoHistory>> QuerySystemInfoHistories(ReportExploreFilter reportExploreFilter);
        Task<List<PoEInfoHistory>> QueryPoESwitchHistories(ReportExploreFilter reportExploreFilter);
        Task<bool> SendCPUAlertNotifyMail(List<CPUStatus> cpuUsages);
        Task<bool> SendSmartDiskNotifyMail(ServerHDDInfo serverHDDInfo, VolumeList volumeList, HDD hDD);
        Task<bool> SendNVRLoginNotifyMail(VSSDevice device, CyberSecurity oldResp, NvrHealthStatusResp newResp);
        Task<bool> SendDeviceConnectedNotifyMail(List<VSSDevice> devices);
        Task<bool> SendLocalVMSConnectedNotifyMail();
        Task<bool> SendLocalVSSLoginErrorNotifyMail(List<NotifyHistory> notifyHistories);
        Task<bool> SendLocalVSSRecordingErrorNotifyMail(List<NotifyHistory> notifyHistories);       
    }

}
