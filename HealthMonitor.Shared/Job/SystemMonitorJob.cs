/*
 * Collects one CPU reading and the S.M.A.R.T. status of each disk on every Quartz run, and stores
 * them together as a batch of SystemInfoHistory rows. The CPU and disk probes run concurrently. If
 * CPU notifications are enabled in the notify setting, each reading is handed to
 * IPerformanceService, which keeps a history and change flags across runs; the job reads those
 * flags and logs them. An Unhealthy change also sends an alert mail through the local VMS server.
 * Every failure is caught and logged, and when that happens nothing from the run is written.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Shared.Dto;
using HealthMonitor.Shared.Dto.SystemInfo;
using HealthMonitor.Shared.Persistence.Models;
using HealthMonitor.Shared.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Shared.Job
{
    public class SystemMonitorJob : IJob
    {
        /// <summary>
        /// CPU readings strictly above this percentage are marked Unhealthy, so 95 is Unhealthy and
        /// 90 stays Healthy. The same value is passed to insertCPUStatusHistory as its threshold.
        /// It is static and not readonly, so every job instance shares it.
        /// </summary>
        static int healthCPUMin = 90;
        /// <summary>
        /// Passed with each sample to insertCPUStatusHistory; the service decides how it is used.
        /// </summary>
        static int minAlertMinute = 5;

        private readonly ILogger<SystemMonitorJob> _logger;
        private readonly IServiceProvider _provider;
        private readonly IConfiguration _configuration;

        public SystemMonitorJob(ILogger<SystemMonitorJob> logger, IServiceProvider provider, IConfiguration configuration)
        {
            _logger = logger;
            _provider = provider;
            _configuration = configuration;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            // A fresh DI scope for each run, so scoped services such as the repositories are
            // resolved and disposed within this one execution.
            using (var scope = _provider.CreateScope())
            {
                List<SystemInfoHistory> systemInfoHistories = new();
                try
                {
                    IPerformanceService performanceService = scope.ServiceProvider.GetRequiredService<IPerformanceService>();
                    NotifySetting setting = await scope.ServiceProvider.GetRequiredService<ISettingRepository>().GetNotifySetting();

                    // Both probes start before either is awaited, so they run concurrently. If
                    // either faults, WhenAll rethrows into the catch below and nothing from this
                    // run is stored.
                    Task<CPUStatus> cpuStatusTask = performanceService.GetLocalCPUStatus();
                    Task<List<HDD>> smartDiskTask = performanceService.GetHDDSMARTInfoLists();
                    await Task.WhenAll(cpuStatusTask, smartDiskTask);

                    // The task has already completed after WhenAll, so this only unwraps the
                    // result.
                    var cpuStatus = await cpuStatusTask;
                    // Value is the reading followed by a percent sign; a reading of 95 gives "95%"
                    // and Unhealthy.
                    var cpuHistory = new SystemInfoHistory
                    {
                        SystemInfoType = SystemInfoType.CPU,
                        Name = cpuStatus.Name,
                        Value = cpuStatus.Value + "%",
                        HealthStatus = cpuStatus.Value > healthCPUMin ? HealthStatus.Unhealthy : HealthStatus.Healthy,
                        NotifyStatus = NotifyStatus.Unread,
                    };

                    #region Notification
                    if (setting.CPUStatus)
                    {

                        // The sample is recorded before the flags and the average are read, so
                        // both already include this reading.
                        performanceService.insertCPUStatusHistory(cpuStatus, minAlertMinute, healthCPUMin);
                        NotificationStatus nsCPU = performanceService.GetCPUNotificationStatus();
                        // Averages the service's stored history. An empty history makes Average
                        // throw, which skips the rest of the run, including the S.M.A.R.T. rows.
                        double CPUAVG = performanceService.getLocalCPUStatusHistory().Select(x => x.Value).Average();
                        // Healthy is tested before Unhealthy, so if both flags are set the healthy
                        // branch wins.
                        if (nsCPU.HasFlag(NotificationStatus.Changed))
                        {
                            if (nsCPU.HasFlag(NotificationStatus.Healthy))
                            {
                                _logger.LogWarning($"Healthy CPU Status Changed avg {CPUAVG}");
                            }
                            else if (nsCPU.HasFlag(NotificationStatus.Unhealthy))
                            {
                                _logger.LogWarning($"UnHealthy CPU Status Changed avg {CPUAVG}");

                                IStatusService _statusService = scope.ServiceProvider.GetRequiredService<IStatusService>();
                                string vssTicket = _configuration.GetSection("VMS")["Ticket"];
                                string vssAdmin = _configuration.GetSection("VMS")["UserName"];
                                // int.Parse throws when the VMS port setting is missing or not
                                // numeric, which aborts the run before any mail is sent.
                                int vssPort = int.Parse(_configuration.GetSection("VMS")["port"]);
                                string vssPassword = AuthHelper.AesDecrypt(vssTicket);
                                VSSServer vss = new VSSServer()
                                {
                                    ip = "127.0.0.1",
                                    port = vssPort,
                                    account = vssAdmin,
                                    password = vssPassword,
                                };
                                await _statusService.SendCPUAlertNotifyMail(performanceService.getLocalCPUStatusHistory(), vss);
                            }
                            else
                            {
                                _logger.LogWarning($"{nsCPU} CPU Status Changed avg {CPUAVG}");
                            }
                            // Clears Changed so that later runs take the Not Changed path until
                            // the service sets the flag again. An exception above skips this line,
                            // so Changed stays set for the next run.
                            performanceService.RemoveNotifyStatus(NotificationStatus.Changed);
                        }
                        else 
                        {
                            if (nsCPU.HasFlag(NotificationStatus.Healthy))
                            {
                                _logger.LogWarning($"Healthy CPU Status Not Changed avg {CPUAVG}");
                            }
                            else if (nsCPU.HasFlag(NotificationStatus.Unhealthy))
                            {
                                _logger.LogWarning($"UnHealthy CPU Status Not Changed avg {CPUAVG}");
                            }
                            else
                            {
                                _logger.LogWarning($"{nsCPU} CPU Status Not Changed avg {CPUAVG}");
                            }
                        }

                    }
                    else
                    {
                        // With CPU notifications off, no sample is recorded and
                        // refreshCPUStatusHistory is called instead.
                        performanceService.refreshCPUStatusHistory();
                    }
                    #endregion
                    // The CPU row is added after the notification block, so an exception there
                    // also drops this run's CPU row.
                    systemInfoHistories.Add(cpuHistory);

                    IEnumerable<HDD> smartInfoLists = await smartDiskTask;
                    foreach (HDD smartInfo in smartInfoLists)
                    {
                        // Keeps only attributes whose HasData is true and writes the filtered
                        // dictionary back onto the HDD, so the JSON stored in Content leaves out
                        // empty attributes.
                        Dictionary<int, Smart> NonNullableSmartData = smartInfo.Attributes.Where(a => a.Value.HasData == true).ToDictionary(a => a.Key, a => (a.Value));
                        smartInfo.Attributes = NonNullableSmartData;
                        // Value holds the bool as text ("True" or "False"), and IsOK alone decides
                        // the health status.
                        var smartHistories = new SystemInfoHistory
                        {
                            SystemInfoType = SystemInfoType.S_M_A_R_T,
                            Name = smartInfo.Model,
                            Value = smartInfo.IsOK.ToString(),
                            HealthStatus = smartInfo.IsOK ? HealthStatus.Healthy : HealthStatus.Unhealthy,
                            NotifyStatus = NotifyStatus.Unread,
                            Content = (JObject)JToken.FromObject(smartInfo),
                        };
                        systemInfoHistories.Add(smartHistories);
                    }

                    // Called after the current readings have been collected and before the rows
                    // are written.
                    await performanceService.InvokeSMARTRequestRefreshAsync();
                    if (systemInfoHistories.Any())
                    {
                        await scope.ServiceProvider.GetRequiredService<ISystemInfoHistoryRepository>().InsertSystemInfoHistories(systemInfoHistories);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so Quartz sees the run as completed. The
                    // batch insert is skipped whenever anything before it throws.
                    _logger.LogError(ex, "SystemMonitorJob Execute Exception :" + ex.Message);
                }
            }
        }
    }
}
