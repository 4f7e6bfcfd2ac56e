/*
 * Collects a health snapshot from every stored PoE switch on each run and saves it as history.
 * Execute loads the switch list from one DI scope and processes all switches concurrently, each
 * filling its own PoEInfoHistory. A switch counts as online only when its system information is
 * returned, and port status and the attached-device table are fetched only then. Each fetch logs
 * and swallows its own errors, so a partial snapshot is still saved, after which a refresh request
 * is sent.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using Quartz;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Job {
    public class PoEDeviceMonitorJob : IJob {
        private readonly ILogger<PoEDeviceMonitorJob> _logger;
        /// <summary>
        /// Opens one scope per run; the PoE service and repository taken from it are shared by
        /// every device task.
        /// </summary>
        private readonly IServiceProvider _provider;

        public PoEDeviceMonitorJob(ILogger<PoEDeviceMonitorJob> logger, IServiceProvider provider) {
            _logger = logger;
            _provider = provider;
        }

        public async Task Execute(IJobExecutionContext context) {
            _logger.LogInformation("PoEDeviceMonitorJob is running");

            using (var scope = _provider.CreateScope()) {
                var PoEService = scope.ServiceProvider.GetRequiredService<IPoEService>();
                var PoERepository = scope.ServiceProvider.GetRequiredService<IPoERepository>();

                try {
                    var allPoEDevices = await PoERepository.GetAllPoESwitchDevice();
                    // Select is lazy; the tasks start when Task.WhenAll enumerates them.
                    var tasks = allPoEDevices.Select(async poeDevice => {
                        await ProcessDeviceAsync(poeDevice, PoEService, PoERepository);
                    });

                    await Task.WhenAll(tasks);
                } catch (Exception ex) {
                    _logger.LogError(ex, "PoEDeviceMonitorJob encountered an exception: " + ex.Message);
                }
            }
        }

        private async Task ProcessDeviceAsync(PoESwitch poeDevice, IPoEService PoEService, IPoERepository PoERepository) {
            // Starts offline, so a switch whose system-info call fails or returns nothing is
            // stored as offline with no details.
            var poEInfoHistory = new PoEInfoHistory {
                PoESwitchId = poeDevice.Id,
                isOnline = false
            };

            await FetchPoEInformationAsync(poeDevice, PoEService, poEInfoHistory);
            // Status and table are read one after the other, and only for a switch that answered
            // the system-info call.
            if (poEInfoHistory.isOnline) {
                await FetchPoEStatusAsync(poeDevice, PoEService, poEInfoHistory);
                await FetchPoETableDevicesAsync(poeDevice, PoEService, poEInfoHistory);
            }
            try {
                await PoERepository.InsertPoEHistories(poEInfoHistory);
                // The refresh request is sent only after a successful insert; an insert failure
                // skips it and is logged with the switch id.
                await PoEService.InvokeRequestRefreshAsync();
            } catch (Exception ex) {
                _logger.LogError(ex, $"Failed to insert PoE info history for device {poeDevice.Id}: " + ex.Message);
            }
        }

        private async Task FetchPoEInformationAsync(PoESwitch poeDevice, IPoEService PoEService, PoEInfoHistory poEInfoHistory) {
            try {
                var sysinfoResp = await PoEService.GetPoESystemInfo(poeDevice);
                // A response with a null system part is treated like no response, so the history
                // stays offline.
                if(sysinfoResp != null && sysinfoResp.system != null) {
                    var informationHistory = new PoEInformationHistory {
                        cpu_load = sysinfoResp.system.information.cpu_load,
                        ram = sysinfoResp.system.information.ram,
                        temperature_1 = sysinfoResp.system.information.temperature_1,
                        temperature_2 = sysinfoResp.system.information.temperature_2,
                        temperature_3 = sysinfoResp.system.information.temperature_3
                    };

                    poEInfoHistory.informationHistory = informationHistory;
                    poEInfoHistory.isOnline = true;
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "Failed to fetch PoE information: " + ex.Message);
            }
        }

        private async Task FetchPoEStatusAsync(PoESwitch poeDevice, IPoEService PoEService, PoEInfoHistory poEInfoHistory) {
            try {
                var PoEStatushResp = await PoEService.GetPoEPortStatus(poeDevice);
                // A null response leaves statusHistory unset, while the switch stays online from
                // the earlier call.
                if(PoEStatushResp != null) {
                    var statusHistory = new PoEStatusHistory {
                        poe = PoEStatushResp.poe
                    };

                    poEInfoHistory.statusHistory = statusHistory;
                    poEInfoHistory.isOnline = true;
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "Failed to fetch PoE status: " + ex.Message);
            }
        }

        private async Task FetchPoETableDevicesAsync(PoESwitch poeDevice, IPoEService PoEService, PoEInfoHistory poEInfoHistory) {
            try { 

                var poETableDeviceResp = await PoEService.GetPoEDevListTableResp(poeDevice);
                if (poETableDeviceResp != null) {
                    // A failure to update the device table dictionary is logged but does not stop
                    // the table from being stored in the history.
                    try {
                        await PoEService.UpdatePoEDeviceTableDict(poeDevice, poETableDeviceResp);
                    } catch (Exception ex) {
                        _logger.LogError(ex, $"FetchPoETableDevicesAsync: " + ex.Message);
                    }
                    poEInfoHistory.TableDevices = poETableDeviceResp;
                    poEInfoHistory.isOnline = true;
                }
            } catch (Exception ex) {
                _logger.LogError(ex, "Failed to fetch PoE table devices: " + ex.Message);
            }
        }
    }
}
