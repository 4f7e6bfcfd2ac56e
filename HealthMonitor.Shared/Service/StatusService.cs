/*
 * Builds an HTML alert listing CPU readings and mails it. The recipients and sender come from the
 * repository's notify setting, and the SMTP servers come from the VSS service for the given
 * server. SMTPHelper then tries those servers in turn. Any exception while gathering this data is
 * logged, and the method returns false instead of throwing.
 */
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Shared.Dto.SystemInfo;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;
using Microsoft.Extensions.Logging;

namespace HealthMonitor.Shared.Service
{
    /// <summary>
    /// Mails the CPU readings to the notify settings' recipients through the SMTP servers that the
    /// given VSS server lists.
    /// </summary>
    public class StatusService : IStatusService
    {
        private readonly ILogger<StatusService> _logger;
        private readonly ISettingRepository _settingRepository;
        private readonly IVSSService _vssService;

        public StatusService(ILogger<StatusService> logger, ISettingRepository settingRepository, IVSSService vssService)
        {
            _logger = logger;
            _settingRepository = settingRepository;
            _vssService = vssService;
        }

        public async Task<bool> SendCPUAlertNotifyMail(List<CPUStatus> cpuUsages, VSSServer vSSServer)
        {
            try
            {
                var setting = await _settingRepository.GetNotifySetting();
                var smtpServers = await _vssService.GetSMTPServers(vSSServer);
                // Each reading becomes one table row; for example, Name "CPU0" with Value 95 gives
                // "<td>CPU0</td><td>95%</td>". An empty list still produces a table holding only
                // its header row.
                var rows = string.Concat(cpuUsages.Select(x => $"<tr><td>{x.UpdateTime:yyyy/MM/dd HH:mm:ss}</td><td>{x.Name}</td><td>{x.Value}%</td></tr>"));
                var html = $"<p>The CPU usage of {Environment.MachineName} stayed high:</p><table><tr><th>Time</th><th>CPU</th><th>Usage</th></tr>{rows}</table>";
                // Recipient and CCRecipient may each hold several addresses separated by ';' or
                // ','. SendMail returns true once any server accepts the mail.
                return SMTPHelper.SendMail(smtpServers, new List<string> { setting.Recipient }, new List<string> { setting.CCRecipient },
                    setting.Sender, "[Health Monitoring] CPU usage alert", html);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SendCPUAlertNotifyMail error");
                return false;
            }
        }
    }
}
