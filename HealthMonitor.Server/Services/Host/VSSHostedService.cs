/*
 * Runs a periodic health pass over the local VSS server and its attached devices as a hosted
 * background service. Each tick opens a DI scope, matches unhealthy local disks (by SMART) to VSS
 * drive volumes and mails once per failing disk, and refreshes the VSS. It then compares the
 * device tree with a previous snapshot to mail about disconnects and builds a recording-mode list
 * per sub-device. The tree and modes are merged into device history, which feeds the
 * connection-state tracker, the status configuration and the current sub-device list before a
 * final VSS refresh request. A static first-run flag makes the first tick after process start skip
 * the disconnect comparison.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Shared.Persistence.Models;
using HealthMonitor.Shared.Service;
using Microsoft.Extensions.DependencyInjection;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Service;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;
using RecordingMode = Meltalix.Shared.Data.Data.RecordingMode;

namespace HealthMonitor.Server.Services.Host
{
    /// <summary>
    /// Hosted service lifecycle: StartAsync arms the timer, StopAsync halts further ticks and
    /// Dispose releases the timer.
    /// </summary>
    public class VSSHostedService : IHostedService, IDisposable
    {
        private readonly ILogger<VSSHostedService> _logger;
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// Created in StartAsync and null until then, which is why StopAsync and Dispose use the
        /// null-conditional call.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Read only when the timer is created, so changing it later does not alter the period of a
        /// running timer.
        /// </summary>
        static int timer_seconds = 60;
        static bool send = false;
        /// <summary>
        /// Static, so it is shared by every instance in the process. It is cleared by the first
        /// tick that gets past the SMART checks and stays false until the process restarts; a tick
        /// that throws earlier leaves it true for the next one.
        /// </summary>
        private static bool firstRestart = true;

        public VSSHostedService(ILogger<VSSHostedService> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            this.serviceProvider = serviceProvider;
        }
        public Task StartAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("VSSHostedService running.");
            // A due time of zero runs the first pass at once, then every timer_seconds.
            // System.Threading.Timer does not wait for the previous async callback to finish, so a
            // pass longer than the period runs alongside the next one.
            _timer = new Timer(DoWork, null, TimeSpan.Zero, TimeSpan.FromSeconds(timer_seconds));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Everything from the service resolution onward sits inside the try, because an exception
        /// escaping an async void timer callback ends the process.
        /// </summary>
        private async void DoWork(object? state)
        {
            // One scope per tick, so the scoped services and repositories resolved below are fresh
            // each run and are disposed when it ends.
            using (var scope = serviceProvider.CreateScope())
            { 
                try
                {
                    var VSSService = scope.ServiceProvider.GetRequiredService<IVSSService>();
                    var NVRService = scope.ServiceProvider.GetRequiredService<INVRService>();
                    var settingRespository = scope.ServiceProvider.GetRequiredService<ISettingRepository>();
                    // Read once per tick, so settings saved during a run take effect on the next
                    // tick.
                    var notifySetting = await settingRespository.GetNotifySetting();
                    var reportService = scope.ServiceProvider.GetRequiredService<IReportService>();
                    var agentReportService = scope.ServiceProvider.GetRequiredService<IAgentReportService>();
                    var VSSConfig = scope.ServiceProvider.GetRequiredService<IConfigManager>();
                    var agentStatusService = scope.ServiceProvider.GetRequiredService<IAgentStatusService>();

                    // The VSS view of local drives: each entry carries a recording group and the
                    // volumes with their drive letters, which the SMART results below are matched
                    // against.
                    var localVSSHDD = await VSSService.GetLocalServerHDDInfos(VSSConfig.server,false);

                    var PerformanceService = scope.ServiceProvider.GetRequiredService<IPerformanceService>();
                    var machineUUID = await PerformanceService.GetMachineUUID();
                    var hdds = await PerformanceService.GetLocalHDDSMARTInfoLists();
                    // Set whenever an unhealthy disk backs at least one VSS volume, even when
                    // SMART mail is turned off. It is written into the agent status after the
                    // loops.
                    bool smartErrorFlag = false;
                    if (hdds.Any())
                    {
                        foreach(var hdd in hdds)
                        {
                            // Only disks that are not HEALTHY are considered. A disk with several
                            // drive letters can match several volumes, and each match is handled
                            // and keyed separately.
                            if(hdd.healthStatus != HealthMonitor.LocalStorage.Models.HealthStatus.HEALTHY)
                            {
                                foreach (var vsshdd in localVSSHDD)
                                {
                                    if (vsshdd.volumeList != null)
                                    {
                                        foreach (var volume in vsshdd.volumeList)
                                        {
                                            // Matching is by drive letter: a disk listing D and E
                                            // matches a volume whose driveLetter is E.
                                            if (hdd.DriverLetters.Contains(volume.driveLetter))
                                            {
                                                smartErrorFlag = true;
                                                if (notifySetting.SMARTStatus)
                                                {
                                                    // Duplicate mails are blocked per recording group,
                                                    // drive letter and disk serial, counting only
                                                    // history after the notify setting's UpdatedAt.
                                                    // Saving the settings therefore opens a new window,
                                                    // and a still-failing disk is mailed again once. A
                                                    // row never updated counts from its CreatedAt.
                                                    var notifyHistories = await settingRespository.GetVSSHDDNotifyHistories(vsshdd.recordingGroup, volume.driveLetter, hdd.Serial, notifySetting.UpdatedAt ?? notifySetting.CreatedAt);
                                                    // An empty result means no mail was recorded for
                                                    // this key since the current window opened.
                                                    if (!notifyHistories.Any())
                                                    {
                                                        // The history row is inserted before the mail goes
                                                        // out, so the key counts as sent for this window
                                                        // even if sending then fails. With recording group
                                                        // 2, drive E and serial S1, the key is 2_E_S1, the
                                                        // same form the log lines print.
                                                        var add = new NotifyHistory();
                                                        add.HealthStatus = hdd.healthStatus;
                                                        add.EventType = EventType.SMART;
                                                        add.EventKey = $"{vsshdd.recordingGroup}_{volume.driveLetter}_{hdd.Serial}";
                                                        await settingRespository.InsertNotifyHistory(add);
                                                        await reportService.SendSmartDiskNotifyMail(vsshdd,volume,hdd);
                                                        _logger.LogWarning($"Notify send Key {vsshdd.recordingGroup}_{volume.driveLetter}_{hdd.Serial}");
                                                    }
                                                    else
                                                    {
                                                        _logger.LogWarning($"Notify already send Key {vsshdd.recordingGroup}_{volume.driveLetter}_{hdd.Serial}");
                                                    }
                                                }
                                                //send notify
                                                //check notify histories if there is send than check date and key
                                                //if no send new and save history to db
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Assigned on every tick that reaches this line, so when no unhealthy disk
                    // matches, SmartError goes back to false.
                    var resp = agentStatusService.GetOnPremisesStatusRequest().serviceStatus;
                    resp.SmartError = smartErrorFlag;

                    //Invoke refresh
                    await VSSService.InvokeLocalVSSRecordingGroupRefreshAsync();
                    
                    //GetData
                    List<RecordingMode> recordingModes = new List<RecordingMode>();
                    HMdeviceTreeResp HMdeviceTreeResp = new HMdeviceTreeResp();
                    // On the first tick after process start the tree is only loaded, so that tick
                    // sends no disconnect mail, whatever the ConnectStatus setting.
                    if (firstRestart)
                    {
                        firstRestart = false;
                        HMdeviceTreeResp = await VSSService.GetLocalHMdeviceTree(VSSConfig.server,false);
                    }
                    else if (notifySetting.ConnectStatus)
                    {
                        // The result of the call with true is used as the previous state. The
                        // result of the call with false is used as the current state, and only
                        // that result feeds the recording-mode and history steps below.
                        var oldRes = await VSSService.GetLocalHMdeviceTree(VSSConfig.server,true);
                        HMdeviceTreeResp = await VSSService.GetLocalHMdeviceTree(VSSConfig.server,false);

                        // Children are compared only when the root's connected state is the same
                        // in both snapshots. When the root has just gone down, its children are
                        // not checked and a single local VMS mail is sent instead. A root coming
                        // back up sends nothing.
                        if (HMdeviceTreeResp.connected == oldRes.connected) {
                            List<VSSDevice> disconnectedDevices = new List<VSSDevice>();
                            foreach (var currentRes in HMdeviceTreeResp.children)
                            {
                                // Children are matched by nodeUID. A child with no old counterpart
                                // gets null and is never reported.
                                var oldDevice = oldRes.children.Where(x => x.nodeUID == currentRes.nodeUID).FirstOrDefault();
                                CollectDisconnectedDevices(HMdeviceTreeResp.name, HMdeviceTreeResp.nodeUID, currentRes, oldDevice, disconnectedDevices);
                            }
                            if (disconnectedDevices.Any())
                            {
                                var mailRESP = await reportService.SendDeviceConnectedNotifyMail(disconnectedDevices);
                                // When the mail call returns false, the disconnected nodeUIDs are
                                // logged as a comma-joined list instead.
                                if (!mailRESP)
                                {
                                    _logger.LogInformation("Disconnected Devices : " + String.Join(",",disconnectedDevices.Select(x => x.nodeUID)));
                                }
                            }
                        }
                        else if(!HMdeviceTreeResp.connected && oldRes.connected)
                        {
                            var mailRESP = await reportService.SendLocalVMSConnectedNotifyMail();
                            if (!mailRESP)
                            {
                                _logger.LogInformation("Local VMS Disconnected");
                            }
                        }
                    }
                    else
                    {
                        // With ConnectStatus off, no old snapshot is read and no connection mail
                        // is sent.
                        HMdeviceTreeResp = await VSSService.GetLocalHMdeviceTree(VSSConfig.server,false);
                    }


                    var deviceHistoryRepository = scope.ServiceProvider.GetRequiredService<IDeviceHistoryRepository>();

                    // The base list from the VSS. The loop below appends entries for the
                    // sub-devices of NVR and relay servers.
                    recordingModes = await VSSService.GetRecordingModes(VSSConfig.server);

                    // Guards the recording-mode walk: a null tree or a null child list skips it,
                    // and only the base list is merged.
                    if (HMdeviceTreeResp != null && HMdeviceTreeResp.children != null)
                    {
                        foreach (var item in HMdeviceTreeResp.children)
                        {
                            // Only children whose UID marks them as servers are expanded. Other
                            // direct children rely on the base list.
                            if (VSSHelper.CheckModelNameIsServerByUID(item.nodeUID))
                            {
                                if (item.isLinuxNVR == true && item.isLinuxNVR.GetValueOrDefault())
                                {
                                    // NVRRecordingModes is created empty and nothing fills it in
                                    // this branch, so every non-server sub-device of such an NVR
                                    // gets a "Not Supported" entry with groupId 0.
                                    if (!item.hasNVRHealthAPI)
                                    {
                                        List<RecordingMode> NVRRecordingModes = new List<RecordingMode>();
                                        //foreach sub device check  nodeUID exist in recordingmode
                                        foreach (var subDevice in item.children)
                                        {
                                            if (!VSSHelper.CheckModelNameIsServerByUID(subDevice.nodeUID))
                                            {
                                                var deviceId = subDevice.nodeUID.Split("/").LastOrDefault();
                                                if (NVRRecordingModes.Where(x => x.nodeId == subDevice.nodeUID).Any())
                                                {
                                                    recordingModes.AddRange(NVRRecordingModes.Where(x => x.nodeId == subDevice.nodeUID).ToList());
                                                }
                                                else
                                                {
                                                    var recordingMode = new RecordingMode();
                                                    recordingMode.nodeId = subDevice.nodeUID;
                                                    recordingMode.groupId = "0";
                                                    recordingMode.recordingMode = "Not Supported";
                                                    recordingModes.Add(recordingMode);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //NVR GetStatus
                                        List<Meltalix.Shared.Data.Data.ChannelStatus> channelStatuses = new List<Meltalix.Shared.Data.Data.ChannelStatus>();
                                        // Channel statuses are fetched only from a connected NVR.
                                        // For a disconnected one the list stays empty, and every
                                        // sub-device with a parsable channel gets "None".
                                        if (item.connected)
                                        {
                                            channelStatuses = await NVRService.GetChannelStatuses(item);
                                        }
                                        List<RecordingMode> NVRRecordingModes = new List<RecordingMode>();
                                        //foreach sub device check  nodeUID exist in channelStatuses
                                        foreach (var subDevice in item.children)
                                        {
                                            if (!VSSHelper.CheckModelNameIsServerByUID(subDevice.nodeUID))
                                            {
                                                var deviceId = subDevice.nodeUID.Split("/").LastOrDefault();
                                                // The channel is the text after the last underscore
                                                // of the last path segment. It is one-based, while
                                                // status channels are zero-based: a UID ending in
                                                // /cam_3 reads 3 and matches the status with channel
                                                // 2.
                                                var channel = deviceId.Split("_").LastOrDefault();
                                                // A sub-device whose suffix does not parse as an
                                                // integer gets no entry at all from this branch.
                                                if (Int32.TryParse(channel, out int channelIndex))
                                                {
                                                    if (channelStatuses.Where(x => x.channel == channelIndex - 1).Any())
                                                    {
                                                        var status = channelStatuses.Where(x => x.channel == channelIndex - 1).FirstOrDefault();
                                                        var recordingMode = new RecordingMode();
                                                        recordingMode.nodeId = subDevice.nodeUID;
                                                        recordingMode.groupId = "0";
                                                        // The mode text is taken as reported by the NVR for
                                                        // that channel, with groupId fixed at 0.
                                                        recordingMode.recordingMode = status.recording.mode;
                                                        recordingModes.Add(recordingMode);
                                                    }
                                                    else
                                                    {
                                                        var recordingMode = new RecordingMode();
                                                        recordingMode.nodeId = subDevice.nodeUID;
                                                        recordingMode.groupId = "0";
                                                        recordingMode.recordingMode = "None";
                                                        recordingModes.Add(recordingMode);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Servers whose version lacks recording-mode support get "Not
                                    // Supported" for each non-server sub-device, through the same
                                    // empty-list lookup as the NVR branch above.
                                    if (!VSSHelper.CheckVSSHasRecordingMode(item.version))
                                    {
                                        List<RecordingMode> VSSRecordingModes = new List<RecordingMode>();
                                        //foreach sub device check  nodeUID exist in recordingmode
                                        foreach (var subDevice in item.children)
                                        {
                                            if (!VSSHelper.CheckModelNameIsServerByUID(subDevice.nodeUID))
                                            {
                                                var deviceId = subDevice.nodeUID.Split("/").LastOrDefault();
                                                if (VSSRecordingModes.Where(x => x.nodeId == subDevice.nodeUID).Any())
                                                {
                                                    recordingModes.AddRange(VSSRecordingModes.Where(x => x.nodeId == subDevice.nodeUID).ToList());
                                                }
                                                else
                                                {
                                                    var recordingMode = new RecordingMode();
                                                    recordingMode.nodeId = subDevice.nodeUID;
                                                    recordingMode.groupId = "0";
                                                    recordingMode.recordingMode = "Not Supported";
                                                    recordingModes.Add(recordingMode);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //GetrecordingMode from vss
                                        VSSServer server = new VSSServer
                                        {
                                            ip = item.ip,
                                            port = item.port,
                                            account = item.user,
                                            password = AuthHelper.FromHexString(item.password)

                                        };


                                        List<RecordingMode> VSSRecordingModes = new List<RecordingMode>();
                                        if (item.connected)
                                        {
                                            // Relay modes come only from a connected server.
                                            // Otherwise the list stays empty and each sub-device
                                            // falls through to "None".
                                            VSSRecordingModes = await VSSService.GetRelayRecordingMode(VSSConfig.server,item.nodeUID);
                                        }
                                        List<RecordingMode> newRecordingModes = new List<RecordingMode>();
                                        foreach (var mode in VSSRecordingModes)
                                        {
                                            var recordingMode = new RecordingMode();
                                            // Relay node IDs are relative to the server, so they
                                            // are prefixed with its UID to compare with sub-device
                                            // UIDs: server A and mode node cam1 give A/cam1. The
                                            // relay's groupId is kept, unlike the synthesized
                                            // entries.
                                            recordingMode.nodeId = item.nodeUID + "/" + mode.nodeId;
                                            recordingMode.groupId = mode.groupId;
                                            recordingMode.recordingMode = mode.recordingMode;
                                            newRecordingModes.Add(recordingMode);
                                        }
                                        //foreach sub device check  nodeUID exist in recordingmode
                                        foreach (var subDevice in item.children)
                                        {
                                            if (!VSSHelper.CheckModelNameIsServerByUID(subDevice.nodeUID))
                                            {
                                                var deviceId = subDevice.nodeUID.Split("/").LastOrDefault();
                                                // Every matching entry is copied, so a sub-device
                                                // with several modes in the relay response gets
                                                // several entries.
                                                if (newRecordingModes.Where(x => x.nodeId == subDevice.nodeUID).Any())
                                                {
                                                    recordingModes.AddRange(newRecordingModes.Where(x => x.nodeId == subDevice.nodeUID).ToList());
                                                }
                                                else
                                                {
                                                    var recordingMode = new RecordingMode();
                                                    recordingMode.nodeId = subDevice.nodeUID;
                                                    recordingMode.groupId = "0";
                                                    recordingMode.recordingMode = "None";
                                                    recordingModes.Add(recordingMode);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The merge returns the device history records that the rest of the tick works
                    // from.
                    var currentHistories = await deviceHistoryRepository.mergeHMDeviceTreeResp(HMdeviceTreeResp, recordingModes);
                    // The connection timestamps the sub-device list below reads; devices gone from
                    // the tree for a day are dropped.
                    var connectionStateService = scope.ServiceProvider.GetRequiredService<IDeviceConnectionStateService>();
                    connectionStateService.UpdateStates(currentHistories.Select(x => (x.nodeUID, x.connected)));
                    connectionStateService.CleanupStaleDevices(TimeSpan.FromDays(1));

                    var NVRHistoryRepository = scope.ServiceProvider.GetRequiredService<INVRHistoryRepository>();
                    var statusConfiguration = await settingRespository.GetStatusConfiguration();
                    // The configuration is pushed into the agent status service before it sets the
                    // window for the NVR history query. With MinimalStatusMinutes at 5, histories
                    // from the last five minutes of local time are read.
                    agentStatusService.UpdateStatusConfiguration(statusConfiguration);
                    var newNVRHistory = await NVRHistoryRepository.GetAllNVRHistoriesByTimeRange(DateTime.Now.AddMinutes(-statusConfiguration.MinimalStatusMinutes));
                    var list = await agentReportService.GetCurrentSubDeviceList(currentHistories, newNVRHistory);
                    // Reached only when every earlier step succeeded, since any exception jumps
                    // straight to the catch.
                    await VSSService.InvokeLocalVSSRequestRefreshAsync();
                }

                catch (Exception e)
                {
                    // Logs and swallows the error. The timer keeps firing, so the next tick starts
                    // again from a new scope.
                    _logger.LogError(e, "VSSHostedService DoWork Exception :" + e.Message);
                }
            }
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("VSSHostedService is stopping.");
            // Disabling the timer stops further ticks but neither waits for nor cancels a DoWork
            // already running. The stopping token is not consulted.
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// Compares one device from the current tree with its old counterpart and appends the
        /// devices that went from connected to disconnected. Each one is stamped with the name and
        /// UID of its parent as rootName and rootUID. It descends only through server nodes that
        /// were connected in both snapshots, so a server that went down is reported itself and its
        /// children are not checked.
        /// </summary>
        private void CollectDisconnectedDevices(string rootName,string rootUID,VSSDevice currentDevice, VSSDevice oldDevice, List<VSSDevice> disconnectedDevices)
        {
            if (!currentDevice.connected)
            {
                // A device missing from the old snapshot, or already down there, is not reported.
                // A device is reported only on the comparison where the old snapshot shows it
                // connected and the current one shows it disconnected.
                if (oldDevice != null && oldDevice.connected)
                {
                    //disconnected
                    currentDevice.rootName = rootName;
                    // The current device object itself is stamped and collected, so the tree later
                    // passed to the history merge carries these root fields too.
                    currentDevice.rootUID = rootUID;
                    disconnectedDevices.Add(currentDevice);
                }
            }
            else
            {
                // Both current and old devices are connected
                if (oldDevice != null && oldDevice.connected)
                {
                    // An exception while walking this server's children is logged here. The
                    // remaining children of this server are skipped, but the caller's loop still
                    // compares the siblings.
                    try
                    {
                        if (VSSHelper.CheckModelNameIsServerByUID(currentDevice.nodeUID))
                        {
                            foreach (var subCurrentDevice in currentDevice.children)
                            {
                                // The old sub-device counts only if it was connected. Otherwise
                                // null is passed, and that sub-device cannot be reported.
                                var oldSubDevice = oldDevice.children.Where(x => x.nodeUID == subCurrentDevice.nodeUID && x.connected).FirstOrDefault();
                                CollectDisconnectedDevices(currentDevice.name, currentDevice.nodeUID, subCurrentDevice, oldSubDevice, disconnectedDevices);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "VSSHostedService DoWork Exception :" + e.Message);
                    }
                }
            }
        }
    }
}
