/*
 * Quartz job that, each time it fires, reads the notify setting in a fresh DI scope and sends the
 * daily report email only when the report is enabled and the current local hour is one of the
 * configured hours. Any exception is logged rather than rethrown.
 */
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Services;
using Microsoft.Extensions.DependencyInjection;
using Quartz;

namespace HealthMonitor.Server.Job;

public class DailyReportJob : IJob
{
    private readonly ILogger<DailyReportJob> _logger;
    private readonly IServiceProvider         _provider;

    public DailyReportJob(ILogger<DailyReportJob> logger, IServiceProvider provider)
    {
        _logger   = logger;
        _provider = provider;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        // Captured once so the logged time and the hour check use the same moment.
        var now = DateTime.Now;
        _logger.LogInformation("DailyReportJob fired at {Time}", now);

        using var scope = _provider.CreateScope();
        try
        {
            var settingRepo = scope.ServiceProvider.GetRequiredService<ISettingRepository>();
            var notifySetting = await settingRepo.GetNotifySetting();

            // A missing setting counts as disabled.
            if (notifySetting == null || !notifySetting.DailyReportEnabled)
            {
                _logger.LogDebug("DailyReportJob: disabled, skipping.");
                return;
            }

            // Check whether the current hour matches one of the configured hours
            var configuredHours = DailyReportEmailService.ParseHoursStatic(
                notifySetting.DailyReportHours);

            // If the parsed hours hold 8 and 20, a firing at 20:15 gives Hour 20 and sends, while
            // one at 21:00 skips.
            if (!configuredHours.Contains(now.Hour))
            {
                _logger.LogDebug(
                    "DailyReportJob: hour {Hour} not in configured hours {Hours}, skipping.",
                    now.Hour, notifySetting.DailyReportHours);
                return;
            }

            var reportService = scope.ServiceProvider.GetRequiredService<IDailyReportEmailService>();
            var success       = await reportService.SendDailyReportAsync();
            _logger.LogInformation("DailyReportJob: SendDailyReportAsync returned {Success}", success);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so Execute completes without throwing.
            _logger.LogError(ex, "DailyReportJob Execute failed: {Message}", ex.Message);
        }
        // scope 持有於 using 外層，確保所有同步/非同步呼叫完整才釋放
    }
}
