/*
 * Polls the health of server-level NVR devices from the local device tree and records what it
 * finds on each run. Execute opens one DI scope and resolves the services the devices need. It
 * then runs ProcessDevice concurrently for each server child that exposes the NVR health API. For
 * a connected device, ProcessDevice compares the password-error counters from two calls and, when
 * the health response shows more errors, records a login-failure event, forwards it to the agent
 * service, stores a notify history and may send a mail. It then stores an NVR history row, marked
 * offline when no health data was obtained.
 */
using HealthMonitor.Core.SignalR;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Services;
using HealthMonitor.Shared.Persistence;
using Newtonsoft.Json.Linq;
using Quartz;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Job
{
    public class NVRDeviceMonitorJob : IJob
    {
        private readonly ILogger<NVRDeviceMonitorJob> _logger;

        /// <summary>
        /// Opens a fresh scope on each run; the repositories and services used below come from that
        /// scope rather than from the constructor.
        /// </summary>
        private readonly IServiceProvider _provider;

        /// <summary>
        /// Resolved once by the constructor, unlike the scoped services, and shared by all device
        /// tasks of a run.
        /// </summary>
        private readonly IHMAgentService hMAgentService;

        public NVRDeviceMonitorJob(ILogger<NVRDeviceMonitorJob> logger , IServiceProvider provider, IHMAgentService hMAgentService) {
            _logger = logger;
            _provider = provider;
            this.hMAgentService = hMAgentService;
        }
        

        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation("NVRDeviceMonitorJob is running");
            // All device tasks share the same scoped service instances, and the scope is disposed
            // only after Task.WhenAll completes.
            using (var scope = _provider.CreateScope()) {
                var VSSService = scope.ServiceProvider.GetRequiredService<IVSSService>();
                var configManager = scope.ServiceProvider.GetRequiredService<IConfigManager>();
                var nvrHistoryRepository = scope.ServiceProvider.GetRequiredService<INVRHistoryRepository>();
                var nvrService = scope.ServiceProvider.GetRequiredService<INVRService>();
                var reportService = scope.ServiceProvider.GetRequiredService<IReportService>();
                var settingRepository = scope.ServiceProvider.GetRequiredService<ISettingRepository>();
                var systemEventRepository = scope.ServiceProvider.GetRequiredService<ISystemEventRepository>();
                try {
                    // If fetching the tree throws, no device is processed on this run; the catch
                    // below only logs.
                    var deviceTree = await VSSService.GetLocalHMdeviceTree(configManager.server, true);
                    var tasks = new List<Task>();
                    foreach (VSSDevice item in deviceTree.children) {
                        //處理 Server level
                        if (VSSHelper.CheckModelNameIsServerByUID(item.nodeUID) && item.hasNVRHealthAPI) { 
                            tasks.Add(ProcessDevice(item, nvrService, nvrHistoryRepository, settingRepository, reportService, systemEventRepository));
                        }
                    }
                    // ProcessDevice catches its own exceptions, so one failing device neither
                    // stops the others nor faults this await.
                    await Task.WhenAll(tasks);
                } catch (Exception ex) {
                    _logger.LogError(ex, "NVRDeviceMonitorJob DoWork Exception :" + ex.Message);
                }
            }
        }

        private async Task ProcessDevice(VSSDevice item,
                                                INVRService nvrService,
                                                INVRHistoryRepository nvrHistoryRepository,
                                                ISettingRepository settingRepository,
                                                IReportService reportService,
                                                ISystemEventRepository systemEventRepository) {
            try {
                // Stays null when the device is disconnected or the cyber-security call returns
                // null, which later produces an offline history row.
                NvrHealthStatusResp? nvrHealth = null;
                if (item.connected) {
                    var notifySetting = await settingRepository.GetNotifySetting();
                    var cyberSecurity = await nvrService.GetCyberSecurity(item);
                    if (cyberSecurity != null) {
                        nvrHealth = await nvrService.GetNVRHealth(item);
                        // Returning here writes no history row at all for this device, unlike the
                        // disconnected case.
                        if (nvrHealth == null) {
                            return;
                        }
                        // A login failure is raised when either counter in the health response is
                        // higher than in the cyber-security response; equal or lower counts do
                        // nothing.
                        if(cyberSecurity.localPasswordErrors < nvrHealth.cyberSecurity.localPasswordErrors ||
                           cyberSecurity.webPasswordErrors < nvrHealth.cyberSecurity.webPasswordErrors) {

                            var nvrloginError = new NVRLoginError() {
                                ip = item.ip,
                                locationID = item.locationID,
                                model = item.model,
                                name = item.name,
                                nodeUID = item.nodeUID,
                                version = item.version,
                                mac = item.mac
                            };

                            // Local takes precedence: with local 2 vs 3 and web 1 vs 4 the type is
                            // NVR Local; only with equal local counts, such as 2 vs 2 and web 1 vs
                            // 4, is it NVR Web.
                            if(nvrHealth.cyberSecurity.localPasswordErrors > cyberSecurity.localPasswordErrors) {
                                nvrloginError.clientType = "NVR Local";
                            } else if(nvrHealth.cyberSecurity.webPasswordErrors > cyberSecurity.webPasswordErrors) {
                                nvrloginError.clientType = "NVR Web";
                            }

                            // The key appends the local time text to the node UID, so repeated
                            // failures of one node get separate keys as long as that text differs.
                            var notifyHistory = new NotifyHistory {
                                EventType = EventType.LOGIN,
                                HealthStatus = HealthStatus.ERROR,
                                EventKey = $"{item.nodeUID}_{DateTime.Now}",
                                Content = JObject.FromObject(nvrloginError)
                            };

                            var systemEvent = new SystemEvent {
                                nodeUID = item.nodeUID,
                                Type = "SERVER_LOGIN_FAILED",
                                DeviceType = "LINUX_NVR",
                                Content = JObject.FromObject(nvrloginError),
                                Description = nvrloginError.GetDescription()
                            };
                            // Order matters: if the event insert or the agent call throws, the
                            // notify history, the mail and the NVR history are all skipped and
                            // only the outer catch logs.
                            await systemEventRepository.InsertSystemEvent(systemEvent);

                            var evt = new OnPremiseSystemEventRequest() {
                                deviceId = item.nodeUID,
                                time = DateTime.UtcNow,
                                type = "SERVER_LOGIN_FAILED",
                                deviceType = "LINUX_NVR",
                                isOnline = true
                            };

                            await hMAgentService.InvokeSystemEvent(evt);

                            await settingRepository.InsertNotifyHistory(notifyHistory);

                            // A missing notify setting counts as disabled; the log line is written
                            // only when the mail call reports success.
                            if (notifySetting?.LoginStatus == true) {
                                if(await reportService.SendNVRLoginNotifyMail(item, cyberSecurity, nvrHealth)) {
                                    _logger.LogInformation($"NVRDeviceMonitorJob ProcessDevice CyberSecurity Error Event : {item.nodeUID} localPasswordErrors : {cyberSecurity.localPasswordErrors} {nvrHealth.cyberSecurity.localPasswordErrors} | webPasswordErrors : {cyberSecurity.webPasswordErrors} {nvrHealth.cyberSecurity.webPasswordErrors}");
                                }
                            }
                        }
                    }
                }

                NVRInfoHistory nvrInfoHistory;
                // Response statistics are derived from the health response only when one was
                // obtained; otherwise an empty stats object is stored with isOnline false.
                if (nvrHealth != null) {
                    var respStats = await nvrService.GetNVRRespStats(nvrHealth);

                    nvrInfoHistory = new NVRInfoHistory() {
                        nodeUID = item.nodeUID,
                        respStats = respStats
                    };
                } else {
                    nvrInfoHistory = new NVRInfoHistory() {
                        nodeUID = item.nodeUID,
                        respStats = new NVRRespStats(),
                        isOnline = false
                    };
                }
                
                await nvrHistoryRepository.InsertNVRHistories(nvrInfoHistory);
            } catch (Exception ex) {
                _logger.LogError(ex, "NVRDeviceMonitorJob Request NVR Health api result Exception :" + ex.Message);
            }
        }
    }
}
