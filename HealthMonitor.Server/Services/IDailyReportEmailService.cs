/*
 * Contract for sending the daily report email, sending a test report to a given recipient and
 * sender, and building its HTML body.
 */
using HealthMonitor.AWS.Service;
using HealthMonitor.Core;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;

namespace HealthMonitor.Server.Services;

public interface IDailyReportEmailService
{
    Task<bool> SendDailyReportAsync();
    Task<bool> SendTestReportAsync(string recipient, string sender);
    Task<string> BuildHtmlBodyAsync();
}
