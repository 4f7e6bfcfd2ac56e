/*
 * Builds one SubDevice per stored device history row that has a node UID, filling in its type,
 * recording state, identity fields, in-memory connection timestamps and a status block. The type
 * decides the path: UIDs that VSSHelper classes as servers become LINUX_NVR or VSS, and other rows
 * take a type derived from their model name. GetServerStatistics then gives the FISH_EYE, PTZ and
 * CAMERA types only an offline flag. Other types get a full status with every alarm false, and
 * connected LINUX_NVR entries are passed with their matching NVR history rows to the agent status
 * service. The list goes to the agent status service on success and after an exception, so a
 * failure part way still reports the devices built so far.
 */
using CsvHelper;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Shared.Persistence.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;
using HealthMonitor.LocalStorage.Models;
using System.Text.Json;
using Meltalix.Shared.Data.Service;

namespace HealthMonitor.Server.Services
{
    public class AgentReportService : IAgentReportService
    {
        private readonly ILogger<AgentReportService> _logger;
        private IConfigManager configManager;
        private IVSSService vssService;
        private ISystemInfoHistoryRepository systemInfoRepository;
        private ISettingRepository settingRepository;
        private IDeviceHistoryRepository deviceHistoryRepository;
        private IAgentStatusService agentStatusService;
        /// <summary>
        /// Holds the health check and last online times kept in memory per node UID; the history
        /// rows do not carry them.
        /// </summary>
        private readonly IDeviceConnectionStateService _connectionStateService;

        public AgentReportService(ILogger<AgentReportService> logger, IConfigManager configManager, IVSSService vssService, ISystemInfoHistoryRepository systemInfoRepository, ISettingRepository settingRepository, IDeviceHistoryRepository deviceHistoryRepository, IAgentStatusService agentStatusService, IDeviceConnectionStateService connectionStateService)
        {
            _logger = logger;
            this.configManager = configManager;
            this.vssService = vssService;
            this.systemInfoRepository = systemInfoRepository;
            this.settingRepository = settingRepository;
            this.deviceHistoryRepository = deviceHistoryRepository;
            this.agentStatusService = agentStatusService;
            _connectionStateService = connectionStateService;
        }

        /// <summary>
        /// Returns the built list and also hands it to UpdateOnPremisesStatusSubDeviceRequest, so
        /// the caller and the agent status service see the same entries.
        /// </summary>
        public async Task<List<SubDevice>> GetCurrentSubDeviceList(List<DeviceHistory> deviceHistories, List<NVRInfoHistory> nVRInfoHistories)
        {
            var subDeviceList = new List<SubDevice> { };
            try
            {
                foreach (var deviceHistory in deviceHistories)
                {
                    // Rows with a null or empty nodeUID are skipped, so the result can be shorter
                    // than deviceHistories.
                    if (!string.IsNullOrEmpty(deviceHistory.nodeUID))
                    {
                        var subDevice = new SubDevice
                        {
                            Connected = deviceHistory.connected,
                        };
                        if (VSSHelper.CheckModelNameIsServerByUID(deviceHistory.nodeUID))
                        {
                            // A null isLinuxNVR is treated as VSS, the same as false.
                            if (deviceHistory.isLinuxNVR != null)
                            {
                                subDevice.DeviceType = (bool)deviceHistory.isLinuxNVR! ? "LINUX_NVR" : "VSS";
                            }
                            else
                            {
                                subDevice.DeviceType = "VSS";
                            }
                        }
                        else
                        {
                            // With no model name, DeviceType is not assigned here, so the switch
                            // below takes its default branch for that entry.
                            if (!string.IsNullOrEmpty(deviceHistory.modelName))
                            {
                                subDevice.DeviceType = VSSHelper.getCameraModelNameToDeviceType(deviceHistory.modelName);
                            }
                            if (!string.IsNullOrEmpty(deviceHistory.isRecording))
                            {
                                // The comparison is exact and case-sensitive: "true" gives true,
                                // while "True" or "1" give false.
                                subDevice.IsRecording = deviceHistory.isRecording.Equals("true");
                            }
                            else
                            {
                                subDevice.IsRecording = false;
                            }
                            if (deviceHistory.RecordingModes.Any())
                            {
                                subDevice.RecordingModes = new List<string>();
                                foreach (var recordingModes in deviceHistory.RecordingModes)
                                {
                                    // One stored entry can hold several comma-separated modes;
                                    // "continuous,event" adds CONTINUOUS and EVENT. Parts are not
                                    // trimmed and repeats are kept, so "a, a" adds "A" and " A".
                                    var recordingModeList = recordingModes.recordingMode.Split(',');
                                    foreach (var recordingMode in recordingModeList)
                                    {
                                        subDevice.RecordingModes.Add(recordingMode.ToUpper());
                                    }
                                }
                            }
                        }
                        subDevice.Firmware = deviceHistory.version ?? string.Empty; ;
                        subDevice.DeviceId = deviceHistory.nodeUID;
                        subDevice.IpAddress = deviceHistory.ip;
                        subDevice.Mac = deviceHistory.mac;
                        subDevice.ModelName = deviceHistory.modelName ?? string.Empty;
                        subDevice.Name = deviceHistory.name;
                        subDevice.Port = deviceHistory.port;
                        subDevice.Server = deviceHistory.serverType;

                        // 取得 server 的 check time from memory
                        var timestamps = _connectionStateService.GetTimestamps(deviceHistory.nodeUID);
                        // If the connection state service has no entry for this UID,
                        // HealthCheckTime and LastOnlineTime keep whatever SubDevice starts with.
                        if (timestamps != null)
                        {
                            subDevice.HealthCheckTime = timestamps.HealthCheckTime;
                            subDevice.LastOnlineTime = timestamps.LastOnlineTime;
                        }

                        switch (subDevice.DeviceType)
                        {
                            case "LINUX_NVR":
                                {
                                    // Only NVR history rows whose nodeUID matches this device are
                                    // passed on, so GetNVRDeviceStatus sees only this device's
                                    // rows.
                                    var filterResult = nVRInfoHistories.Where(x => x.nodeUID == deviceHistory.nodeUID).ToList();
                                    GetServerStatistics(subDevice, deviceHistory, filterResult);
                                    break;
                                }
                            default:
                                {
                                    // Types other than LINUX_NVR get an empty NVR list, because
                                    // only the LINUX_NVR branch of GetServerStatistics uses it.
                                    GetServerStatistics(subDevice, deviceHistory, new List<NVRInfoHistory>());
                                    break;
                                }
                        }

                        subDeviceList.Add(subDevice);
                    }
                }
                agentStatusService.UpdateOnPremisesStatusSubDeviceRequest(subDeviceList);
                return subDeviceList;
            }
            catch (Exception e)
            {
                // The partly built list is still reported and returned. Entries added before the
                // failure are kept, and the failing row and any rows after it are dropped.
                _logger.LogError(e, "GetCurrentSubDeviceList encountered an exception: " + e.Message);
                agentStatusService.UpdateOnPremisesStatusSubDeviceRequest(subDeviceList);
                return subDeviceList;
            }
        }

        /// <summary>
        /// Replaces subDevice.Status based on DeviceType, so DeviceType and Connected must already
        /// be set before it is called.
        /// </summary>
        private void GetServerStatistics(SubDevice subDevice, DeviceHistory deviceHistory, List<NVRInfoHistory> nVRInfoHistories)
        {
            // These types get a status that sets only Offline; the server alarm flags are not set
            // here.
            if (subDevice.DeviceType == "FISH_EYE" || subDevice.DeviceType == "PTZ" || subDevice.DeviceType == "CAMERA")
            {
                subDevice.Status = new ServiceStatus
                {
                    Offline = !deviceHistory.connected,
                };
            }
            else
            {
                // Every alarm starts false. Only the LINUX_NVR call below can change them, so VSS
                // and other server types always report no alarms.
                subDevice.Status = new ServiceStatus
                {
                    DiskFailed = false,
                    NetworkHigh = false,
                    NetworkSessionHigh = false,
                    Offline = !deviceHistory.connected,
                    ServerCpuHigh = false,
                    ServerLoginFailed = false,
                    ServerMemoryHigh = false,
                    SmartError = false
                };

                // Connected was copied from deviceHistory.connected above. A disconnected NVR
                // therefore keeps Offline true with all alarms false, and its history rows are not
                // read.
                if (subDevice.Connected)
                {
                    switch (subDevice.DeviceType)
                    {
                        case "LINUX_NVR":
                            {
                                agentStatusService.GetNVRDeviceStatus(subDevice, deviceHistory, nVRInfoHistories);
                                break;
                            }
                        // Any other type keeps the all-false status built above.
                        default:
                            break;
                    }
                }
            }
        }
    }
}
