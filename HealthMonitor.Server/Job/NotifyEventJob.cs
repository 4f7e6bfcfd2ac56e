/*
 * Runs as a Quartz job that mails notifications about recent local VSS errors. It reads the notify
 * setting, fetches notify histories using a cutoff one minute before now, and sends one mail for
 * each event type whose flag is on, carrying only that type's entries. With no setting nothing is
 * sent, and any exception is logged rather than rethrown.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Services;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Job
{
    public class NotifyEventJob : IJob
    {
        private readonly ILogger<NotifyEventJob> _logger;
        private readonly IServiceProvider _provider;

        public NotifyEventJob(ILogger<NotifyEventJob> logger
            , IServiceProvider provider
            )
        {
            _logger = logger;
            _provider = provider;
        }
        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation("NotifyEventJob is running");
            using (var scope = _provider.CreateScope())
            {
                try
                {
                    var settingRepository = scope.ServiceProvider.GetRequiredService<ISettingRepository>();
                    var vssService = scope.ServiceProvider.GetRequiredService<IVSSService>();
                    var configManager = scope.ServiceProvider.GetRequiredService<IConfigManager>();

                    var notifySetting = await settingRepository.GetNotifySetting();
                    IReportService _reportService = scope.ServiceProvider.GetRequiredService<IReportService>();
                    // A null setting skips the history lookup and all mail.
                    if (notifySetting != null)
                    {

                        List<NotifyHistory> notifyHistories = new List<NotifyHistory>();
                        var dateFilter = DateTime.Now.AddMinutes(-1);
                        // Histories are fetched once and then filtered in memory for each event
                        // type below. For example, two login errors and one recording error with
                        // both flags on give two mails, one with two entries and one with a single
                        // entry.
                        notifyHistories = await settingRepository.GetAllNotifyHistories(dateFilter);
                        if (notifySetting.LoginStatus)
                        {
                            // No mail is sent when no entry of this type is present, even if the
                            // flag is on.
                            if (notifyHistories.Any(x => x.EventType == EventType.LocalVSSLoginError))
                            {
                                await _reportService.SendLocalVSSLoginErrorNotifyMail(
                                    notifyHistories.Where(x => x.EventType == EventType.LocalVSSLoginError).ToList());
                            }
                        }
                        if (notifySetting.RecordingError)
                        {
                            if (notifyHistories.Any(x => x.EventType == EventType.LocalVSSRecordingError))
                            {
                                // The mails go out one after another. If the login-error mail
                                // throws, this one is skipped and the outer catch logs the
                                // exception.
                                await _reportService.SendLocalVSSRecordingErrorNotifyMail(
                                    notifyHistories.Where(x => x.EventType == EventType.LocalVSSRecordingError).ToList());
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.LogError(ex, "NotifyEventJob DoWork Exception :" + ex.Message);
                }
            }
        }
    }
}
