/*
 * Declares report operations: deriving a description and event time from a NotifyHistory, querying
 * device histories by filter, loading DM devices locally and rendering device histories as a
 * string report.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Server.Components.Report.Dto;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.DMServer.Services;

public interface IDMReportService
{
    string GetDescription(NotifyHistory notifyHistory);
    DateTime GetEventTime(NotifyHistory notifyHistory);
    Task<List<DeviceHistory>> QueryDeviceHistories(ReportExploreFilter reportExploreFilter);
    Task<List<DMDevice>> GetDMDeviceFromLocal();
    Task<string> GenerateDeviceReport(List<DeviceHistory> deviceHistories, ReportDataType reportDataType);
}
