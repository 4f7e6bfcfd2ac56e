/*
 * Runs as a hosted background service that keeps a plugin WebSocket connection to the configured
 * server, polls a device ID into the agent status service, and turns incoming event notifications
 * into local records and agent calls. ExecuteAsync subscribes the message handler and starts
 * connecting, then loops every 50 seconds to refresh the device ID and to reconnect when the
 * socket is neither Open nor Connecting. Each received message is deserialized and routed by event
 * type in ProcessEventMessage, which opens a DI scope for the repositories. The handlers fetch a
 * device tree, write a SystemEvent or NotifyHistory, and forward an OnPremiseSystemEventRequest
 * through the agent service. StopAsync disconnects the plugin before the base shutdown runs.
 */
using HealthMonitor.Core.SignalR;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Shared.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Services.Host
{
    /// <summary>
    /// Background service responsible for monitoring VSS PLG (Video Server Service - Plugin) connection,
    /// handling real-time event notifications, and managing device status updates.
    /// This service enables cloud monitoring by processing and forwarding relevant system events.
    /// </summary>
    /// <remarks>
    /// <para>This service provides the following capabilities:</para>
    /// <list type="bullet">
    ///   <item>
    ///     <term>Connection Management</term>
    ///     <description>Maintains WebSocket connection monitoring with automatic reconnection support</description>
    ///   </item>
    ///   <item>
    ///     <term>Device Status Monitoring</term>
    ///     <description>Tracks camera and station online/offline status changes</description>
    ///   </item>
    ///   <item>
    ///     <term>Security Event Handling</term>
    ///     <description>Monitors and processes security-related events like login failures</description>
    ///   </item>
    ///   <item>
    ///     <term>System Health</term>
    ///     <description>Detects and reports system issues such as recording errors</description>
    ///   </item>
    ///   <item>
    ///     <term>Cloud Integration</term>
    ///     <description>Forwards relevant events to cloud monitoring services</description>
    ///   </item>
    /// </list>
    /// <para>The service follows these principles:</para>
    /// <list type="bullet">
    ///   <item>Fault tolerance through connection retry mechanisms</item>
    ///   <item>Efficient event filtering to prevent redundant notifications</item>
    ///   <item>Thorough error handling and logging</item>
    ///   <item>Dependency injection support for testability</item>
    /// </list>
    /// </remarks>
    /// <seealso cref="BackgroundService"/>
    /// <seealso cref="IVSSPluginService"/>
    /// <seealso cref="IVSSService"/>
    /// <seealso cref="HealthMonitor.Core.SignalR.IHMAgentService"/>
    public class VSSPLGHostedService : BackgroundService
    {
        private readonly ILogger<VSSPLGHostedService> _logger;
        /// <summary>
        /// The provider is kept instead of the repositories themselves because repositories are
        /// resolved per message, inside a scope created in ProcessEventMessage.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly Configuration.IConfigManager _configManager;
        private readonly IVSSService vssService;
        private readonly IHMAgentService hMAgentService;
        /// <summary>
        /// The plugin connection is used for the event subscription, connecting, state checks, the
        /// device ID query and disconnecting.
        /// </summary>
        private IVSSPluginService vssPluginService;
        private readonly IAgentStatusService agentStatusService;

        /// <summary>
        /// Interval in seconds between connection status checks
        /// </summary>
        private const int CHECK_INTERVAL_SECONDS = 50;

        /// <summary>
        /// Delay in milliseconds before starting initial connection
        /// </summary>
        private const int STARTUP_DELAY_MS = 500;

        /// <summary>
        /// Initializes a new instance of the <see cref="VSSPLGHostedService"/> class.
        /// </summary>
        /// <param name="logger">Logger instance for diagnostic and error logging</param>
        /// <param name="serviceProvider">Service provider for resolving dependencies</param>
        /// <param name="configManager">Configuration manager instance</param>
        /// <param name="vssService">Service interface for VSS operations</param>
        /// <param name="vssPluginService">Service interface for VSS plugin operations</param>
        /// <param name="hMAgentService">Service interface for health monitoring agent operations</param>
        /// <exception cref="ArgumentNullException">Thrown when logger or serviceProvider is null</exception>
        public VSSPLGHostedService(
            ILogger<VSSPLGHostedService> logger,
            IServiceProvider serviceProvider,
            Configuration.IConfigManager configManager,
            IVSSService vssService,
            IVSSPluginService vssPluginService,
            IHMAgentService hMAgentService,
            IAgentStatusService agentStatusService
            )
        {
            // Only logger and serviceProvider are null-checked; the other dependencies are stored
            // as passed.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _configManager = configManager;
            this.vssService = vssService;
            this.vssPluginService = vssPluginService;
            this.hMAgentService = hMAgentService;
            this.agentStatusService = agentStatusService;
        }

        /// <summary>
        /// Executes the main background service operation.
        /// </summary>
        /// <param name="stoppingToken">Token to monitor for cancellation requests</param>
        /// <returns>A task representing the asynchronous operation</returns>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("[VSSPLGHostedService] Starting VSS PLG monitoring service");

            // OperationCanceledException reaching this level comes from the startup delay or from
            // the loop's error-retry delay, and is logged as a normal stop. Any other exception is
            // logged and rethrown, so the host sees the service fault.
            try
            {
                // Initialize PLG connection
                await InitializeVSSPLGConnection(stoppingToken);
                // Runs only after the handler is subscribed and a connect has been started, so the
                // first device ID query comes at least 500 ms after connecting began.
                await RunMonitoringLoop(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("[VSSPLGHostedService] Service stopped due to cancellation");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[VSSPLGHostedService] Unexpected error in service execution");
                throw;
            }
        }

        /// <summary>
        /// Initializes the VSS PLG connection and sets up event subscriptions.
        /// </summary>
        /// <param name="stoppingToken">Token to monitor for cancellation requests</param>
        /// <returns>A task representing the asynchronous initialization operation</returns>
        private async Task InitializeVSSPLGConnection(CancellationToken stoppingToken)
        {
            // Subscribe to notification events before connecting
            vssPluginService.AsyncMessageReceived += OnNotifyMessageEventReceived;

            // Initiate connection
            vssPluginService.ConnectAsync(_configManager.server);

            // Small delay to allow connection establishment
            await Task.Delay(STARTUP_DELAY_MS, stoppingToken);
        }

        /// <summary>
        /// Repeats until cancellation: read the device ID, push it to agentStatusService when it is
        /// non-empty, check the socket and reconnect if needed, then wait 50 seconds. A failure in
        /// any step is logged and followed by a 10-second wait, so a persistent error retries about
        /// every 10 seconds instead of every 50.
        /// </summary>
        private async Task RunMonitoringLoop(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var vortexDeviceId = await vssPluginService.GetVortexDeviceID();

                    // A null or empty ID is taken as a sign the connection is not ready, and the
                    // ID held by agentStatusService is left unchanged.
                    if (string.IsNullOrEmpty(vortexDeviceId))
                    {
                        _logger.LogWarning("[VSSPLGHostedService] Vortex Device ID is empty, check connection");
                    }
                    else
                    {
                        this.agentStatusService.UpdateVortexDeviceId(vortexDeviceId);
                        _logger.LogInformation("[VSSPLGHostedService] Vortex Device ID: {VortexDeviceID}", vortexDeviceId);
                    }

                    // Check connection status
                    await CheckVSSPLGConnection(stoppingToken);

                    // Wait for next check interval
                    await Task.Delay(TimeSpan.FromSeconds(CHECK_INTERVAL_SECONDS), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Any OperationCanceledException raised inside the try, including one from the
                    // 50-second delay, ends the loop without logging.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[VSSPLGHostedService] Error in monitoring loop");
                    // This delay sits in the catch block, outside the try, so a cancellation here
                    // propagates to ExecuteAsync, which logs it as a normal stop.
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); // Short delay before retry on error
                }
            }
        }

        /// <summary>
        /// Handles incoming NotifyEvent messages and processes relevant events.
        /// </summary>
        /// <param name="message">The received VSS PLG message</param>
        private async Task OnNotifyMessageEventReceived(VSSPLGMessage message)
        {
            // Exceptions stop here and are only logged, so a failed message ends in a log entry
            // rather than an exception thrown back to whatever raised the event.
            try
            {
                // message.data carries the JSON event payload; null or empty payloads are dropped
                // before parsing.
                if (string.IsNullOrEmpty(message.data))
                {
                    _logger.LogDebug("[VSSPLGHostedService] Received message with empty data");
                    return;
                }

                // Malformed JSON makes Newtonsoft throw JsonReaderException, which derives from
                // JsonException and is caught below as a warning.
                var eventMessage = JsonConvert.DeserializeObject<VSSPLGEventMessage>(message.data);

                // This covers both a null result, such as the literal JSON null, and a payload
                // without an Event object. The handlers below dereference eventMessage.Event
                // without further checks.
                if (eventMessage?.Event == null)
                {
                    _logger.LogWarning("[VSSPLGHostedService] Received invalid event message");
                    return;
                }

                await ProcessEventMessage(message, eventMessage);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "[VSSPLGHostedService] Failed to deserialize event message");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[VSSPLGHostedService] Error handling NotifyEvent message");
            }
        }

        /// <summary>
        /// Processes different types of event messages.
        /// </summary>
        /// <param name="message">The original message</param>
        /// <param name="eventMessage">The deserialized event message</param>
        private async Task ProcessEventMessage(VSSPLGMessage message, VSSPLGEventMessage eventMessage)
        {
            // A new scope per message gives each event its own repository instances, which the
            // using declaration disposes when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var settingRepository = scope.ServiceProvider.GetRequiredService<ISettingRepository>();
            var systemEventRepository = scope.ServiceProvider.GetRequiredService<ISystemEventRepository>();
            // The history entry is keyed by the message serial number as text. Its type, status
            // and content are filled in only by the NotifyHistory-based handlers.
            var notifyHistory = new NotifyHistory() { EventKey = message.serial.ToString() };

            // Matching is exact and case-sensitive. Any event type not listed falls to default and
            // is only logged at Debug level.
            switch (eventMessage.Event.EventType)
            {
                // A login failure is recorded twice: first as a NotifyHistory in settings storage,
                // then as a SystemEvent that is also forwarded to the agent. Both overloads can
                // rewrite EventExtraInfo on the shared eventMessage, so the second call parses
                // JSON that already carries StationName.
                case "LoginFail":
                    await HandleLoginFailEvent(notifyHistory, eventMessage, settingRepository);
                    await HandleLoginFailEvent(eventMessage, systemEventRepository);
                    break;

                // Uses the same two-step pattern as LoginFail. The NotifyHistory step may replace
                // EventExtraInfo with a CameraName added, and the SystemEvent step then re-parses
                // that updated JSON.
                case "RecordingError":
                    await HandleRecordingErrorEvent(notifyHistory, eventMessage, settingRepository);
                    await HandleRecordingErrorEvent(eventMessage, systemEventRepository);
                    break;

                // Camera status is written only to the system event store and the agent; no
                // NotifyHistory is created.
                case "NotifyCameraStatus":
                    await HandleNotifyCameraStatus(eventMessage, systemEventRepository);
                    break;

                case "NotifyStationStatus":
                    await HandleNotifyStationStatus(eventMessage, systemEventRepository);
                    break;

                // Removal notifications are parsed and logged only.
                case "NotifyNodeRemove":
                    await HandleDeviceRemove(eventMessage, systemEventRepository);
                    break;

                // These types produce no record and no agent call; their extra info is only logged
                // at Debug level.
                case "NotifyCamInsertLogical":
                case "eventIntegratedLicense":
                case "NotifyCameraInfoChange":
                case "VolumeChanged":
                case "VCA":

                    _logger.LogDebug(
                        "[VSSPLGHostedService] [{EventType}] Extra info: {EventExtraInfo} ",
                        eventMessage.Event.EventType,
                        eventMessage.Event.EventExtraInfo);
                    break;

                // Ignored without any logging, unlike the default case.
                case "SystemResChanged":
                    break;

                default:
                    _logger.LogDebug(
                        "[VSSPLGHostedService] Unhandled event type: {EventType}, Extra info: {EventExtraInfo}",
                        eventMessage.Event.EventType, eventMessage.Event.EventExtraInfo);
                    break;
            }
        }

        /// <summary>
        /// Records a station going online or offline. It parses the extra info as
        /// NotifyStationStatusInfo, looks up the station among the direct children of a fetched
        /// device tree, stores a SystemEvent and forwards an ONLINE or OFFLINE request. A station
        /// that is not a direct child of the root produces neither. Unlike camera status, the new
        /// state is not compared with a previous one, so each notification produces its own record.
        /// </summary>
        private async Task HandleNotifyStationStatus(VSSPLGEventMessage eventMessage, ISystemEventRepository systemEventRepository)
        {
            if (string.IsNullOrEmpty(eventMessage.Event.EventExtraInfo))
            {
                _logger.LogWarning("[VSSPLGHostedService] Station status event missing extra info");
                return;
            }

            // The tree is fetched before the extra info is parsed, so it is requested even when
            // parsing later yields null.
            var currentDeviceTree = await vssService.GetLocalHMdeviceTree(_configManager.server, true);

            // Only stationUID, connected and reason are read from the parsed info.
            var stationStatusInfo = JsonConvert.DeserializeObject<VSSLoginFailExtraInfo.NotifyStationStatusInfo>(eventMessage.Event.EventExtraInfo);
            if (stationStatusInfo != null)
            {
                var systemEvent = new SystemEvent()
                {
                    nodeUID = stationStatusInfo.stationUID,
                    Type = stationStatusInfo.connected ? "SERVER_ONLINE" : "SERVER_OFFLINE",
                    DeviceType = "VSS",
                    Description = $"{stationStatusInfo.reason}"
                };

                // Only the first level under the root is searched, and the UID comparison is
                // ordinal and case-sensitive, unlike FindDeviceRecursive.
                var matchingNode = currentDeviceTree.children?.FirstOrDefault(x => x.nodeUID == stationStatusInfo.stationUID);
                if (matchingNode == null)
                    return;
                //父裝置
                if (matchingNode is { isLinuxNVR: not null })
                {
                    // DeviceType becomes LINUX_NVR only when isLinuxNVR is present and true; null
                    // or false keeps VSS.
                    if (matchingNode.isLinuxNVR.Value)
                    {
                        systemEvent.DeviceType = "LINUX_NVR";
                    }
                }

                // The whole event message is stored as the content, not only the extra info.
                systemEvent.Content = (JObject)JToken.FromObject(eventMessage);
                await systemEventRepository.InsertSystemEvent(systemEvent);

                // The request uses the short ONLINE/OFFLINE type while the stored record uses
                // SERVER_ONLINE/SERVER_OFFLINE. deviceType follows the LINUX_NVR override.
                var request = new OnPremiseSystemEventRequest()
                {
                    deviceId = stationStatusInfo.stationUID,
                    time = DateTime.UtcNow,
                    type = stationStatusInfo.connected ? "ONLINE" : "OFFLINE",
                    deviceType = systemEvent.DeviceType,
                    isOnline = stationStatusInfo.connected,
                };

                await hMAgentService.InvokeSystemEvent(request);
            }

            // This line also runs when deserialization returned null, in which case the logged
            // JSON is the string null. It is skipped when no matching node was found, because that
            // path returns early.
            _logger.LogDebug("[VSSPLGHostedService] stationStatusInfo: {StationStatusInfo}", JsonConvert.SerializeObject(stationStatusInfo));
        }

        // 遞迴尋找目標裝置，只要當前節點的 UID 相同就回傳
        private static VSSDevice? FindDeviceRecursive(IEnumerable<VSSDevice>? nodes, string? uid)
        {
            // Depth-first, pre-order search: each node is checked before its children, the first
            // match in that order wins, and case is ignored. Example: with children
            // [A{children:[C1]}, B], looking up c1 checks A, then C1, which matches, so the search
            // returns before reaching B.
            if (nodes == null || string.IsNullOrEmpty(uid))
            { return null; }

            foreach (var node in nodes)
            {
                if (node == null)
                    continue;
                if (string.Equals(node.nodeUID, uid, StringComparison.OrdinalIgnoreCase))
                    return node;
                // Recursion depth equals tree depth. A null children list ends that branch through
                // the null check at the top.
                var found = FindDeviceRecursive(node.children, uid);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Reports a single camera's connection change. It parses the extra info as a list of
        /// NotifyCameraStatusInfo, finds the camera anywhere in a fetched device tree, and acts
        /// only when the reported state differs from the node's connected value.
        /// </summary>
        private async Task HandleNotifyCameraStatus(VSSPLGEventMessage eventMessage, ISystemEventRepository systemEventRepository)
        {
            if (string.IsNullOrEmpty(eventMessage.Event.EventExtraInfo))
            {
                _logger.LogWarning("[VSSPLGHostedService] Camera status event missing extra info");
                return;
            }

            // 取得最新的 DeviceTree（與 HandleLoginFailEvent 相同做法）
            var currentDeviceTree = await vssService.GetLocalHMdeviceTree(_configManager.server, true);
            var cameraStatusInfoList = JsonConvert.DeserializeObject<List<VSSLoginFailExtraInfo.NotifyCameraStatusInfo>>(eventMessage.Event.EventExtraInfo);

            if (cameraStatusInfoList != null && cameraStatusInfoList.Any())
            {
                // A list with more than one entry is dropped entirely, so the loop below handles
                // at most one camera per message. An empty or null list also does nothing.
                if (cameraStatusInfoList.Count != 1)
                {
                    return;
                }
                foreach (var cameraStatusInfo in cameraStatusInfoList)
                {
                    // 使用遞迴搜尋找到目標攝影機節點
                    var cameraNode = FindDeviceRecursive(currentDeviceTree.children, cameraStatusInfo.camUID);
                    // A camera missing from the tree is logged and skipped without any record.
                    if (cameraNode == null)
                    {
                        _logger.LogInformation("[VSSPLGHostedService] Camera node not found for UID: {UID}", cameraStatusInfo.camUID);
                        continue;
                    }

                    // 當狀態沒有變化時，略過後續事件處理
                    if (cameraNode.connected == cameraStatusInfo.connected)
                    {
                        _logger.LogDebug("[VSSPLGHostedService] Skip camera status event (no change). UID: {UID}, Connected: {Connected}", cameraStatusInfo.camUID, cameraStatusInfo.connected);
                        continue;
                    }

                    // Reaching here means the tree's connected value differs from the reported
                    // one. Example: the tree says connected=true and the event says false, so a
                    // CAMERA_OFFLINE record with the description "Camera disconnected" is built.
                    var systemEvent = new SystemEvent()
                    {
                        nodeUID = cameraStatusInfo.camUID,
                        Type = cameraStatusInfo.connected ? "CAMERA_ONLINE" : "CAMERA_OFFLINE",
                        DeviceType = "CAMERA",
                        Description = $"Camera {(cameraStatusInfo.connected ? "connected" : "disconnected")}",
                        Content = (JObject)JToken.FromObject(eventMessage)
                    };

                    await systemEventRepository.InsertSystemEvent(systemEvent);

                    // isRecording is read from the tree node as a string and counts as true for
                    // any casing of "true"; any other value, including null, gives false.
                    var isRecording = string.Equals(cameraNode.isRecording, "true", StringComparison.OrdinalIgnoreCase);
                    var request = new OnPremiseSystemEventRequest()
                    {
                        deviceId = cameraStatusInfo.camUID,
                        time = DateTime.UtcNow,
                        type = cameraStatusInfo.connected ? "ONLINE" : "OFFLINE",
                        deviceType = "CAMERA",
                        isOnline = cameraStatusInfo.connected,
                        isRecording = isRecording
                    };

                    // The agent is called only after the record has been inserted, so a failed
                    // insert also prevents the agent notification.
                    await hMAgentService.InvokeSystemEvent(request);

                    // 更新本地內存中的連線狀態，避免重複通知
                    cameraNode.connected = cameraStatusInfo.connected;
                }

                // This line is reached only for single-entry lists, including one whose camera was
                // skipped above.
                _logger.LogDebug("[VSSPLGHostedService] List<NotifyCameraStatusInfo> : {StationStatusInfo}", JsonConvert.SerializeObject(cameraStatusInfoList));
            }
        }

        /// <summary>
        /// Parses the removal info and logs it. No record is written and nothing is sent to the
        /// agent.
        /// </summary>
        private async Task HandleDeviceRemove(VSSPLGEventMessage eventMessage, ISystemEventRepository systemEventRepository)
        {
            if (string.IsNullOrEmpty(eventMessage.Event.EventExtraInfo))
            {
                _logger.LogWarning("[VSSPLGHostedService] Device removal event missing extra info");
                return;
            }

            var deviceRemoveInfo = JsonConvert.DeserializeObject<VSSLoginFailExtraInfo.DeviceRemoveInfo>(eventMessage.Event.EventExtraInfo);
            // If parsing yields null, the logged value is the JSON string null.
            _logger.LogInformation("[VSSPLGHostedService] DeviceRemoveInfo: {DeviceRemoveInfo}", JsonConvert.SerializeObject(deviceRemoveInfo));
        }

        /// <summary>
        /// SystemEvent variant for login failures. The record is attached to the root node's UID,
        /// its extra info gets the root's name as StationName, and it is stored and then announced
        /// to the agent.
        /// </summary>
        private async Task HandleLoginFailEvent(VSSPLGEventMessage eventMessage, ISystemEventRepository systemEventRepository)
        {
            var currentDeviceTree = await vssService.GetLocalHMdeviceTree(_configManager.server, true);
            var systemEvent = new SystemEvent()
            {
                nodeUID = currentDeviceTree.nodeUID,
                Type = "SERVER_LOGIN_FAILED",
                DeviceType = "VSS",
            };

            // Without extra info the event is still stored and forwarded, just without a
            // Description.
            if (!string.IsNullOrEmpty(eventMessage.Event.EventExtraInfo))
            {
                var loginFailInfo = JsonConvert.DeserializeObject<VSSLoginFailExtraInfo>(eventMessage.Event.EventExtraInfo);
                if (loginFailInfo != null)
                {
                    loginFailInfo.StationName = currentDeviceTree.name;
                    // Writing the enriched JSON back into eventMessage makes the stored Content
                    // and the Debug log below include StationName.
                    eventMessage.Event.EventExtraInfo = JsonConvert.SerializeObject(loginFailInfo);
                    systemEvent.Description = loginFailInfo.GetDescription();
                }
            }

            systemEvent.Content = (JObject)JToken.FromObject(eventMessage);

            await systemEventRepository.InsertSystemEvent(systemEvent);

            // deviceId is the empty string rather than the root UID used in the stored record, and
            // isOnline is fixed to true.
            var request = new OnPremiseSystemEventRequest()
            {
                deviceId = String.Empty,
                time = DateTime.UtcNow,
                type = "SERVER_LOGIN_FAILED",
                deviceType = "VSS",
                isOnline = true,
            };

            await hMAgentService.InvokeSystemEvent(request);

            _logger.LogDebug("[VSSPLGHostedService] Login fail event processed. Extra info: {EventExtraInfo}",
                eventMessage.Event.EventExtraInfo);
        }

        /// <summary>
        /// NotifyHistory variant for login failures, called first by ProcessEventMessage. It marks
        /// the history as LoginFail with Error status, adds the root node's name as StationName to
        /// the extra info, and stores the whole event as content. The enriched JSON is written back
        /// into eventMessage, and the SystemEvent variant then reads it.
        /// </summary>
        private async Task HandleLoginFailEvent(
           NotifyHistory notifyHistory,
           VSSPLGEventMessage eventMessage,
           ISettingRepository settingRepository)
        {
            notifyHistory.EventType = HealthMonitor.LocalStorage.Models.EventType.LoginFail;
            notifyHistory.HealthStatus = HealthMonitor.LocalStorage.Models.HealthStatus.Error;
            var currentDeviceTree = await vssService.GetLocalHMdeviceTree(_configManager.server, true);
            if (!string.IsNullOrEmpty(eventMessage.Event.EventExtraInfo))
            {
                var loginFailInfo = JsonConvert.DeserializeObject<VSSLoginFailExtraInfo>(eventMessage.Event.EventExtraInfo);
                if (loginFailInfo != null)
                {
                    loginFailInfo.StationName = currentDeviceTree.name;
                    eventMessage.Event.EventExtraInfo = JsonConvert.SerializeObject(loginFailInfo);
                }
            }
            // Content is taken after any rewrite, so it holds the StationName-enriched extra info
            // when parsing succeeded.
            notifyHistory.Content = (JObject)JToken.FromObject(eventMessage);
            await settingRepository.InsertNotifyHistory(notifyHistory);

            _logger.LogDebug("[VSSPLGHostedService] Login fail event processed. Extra info: {EventExtraInfo}",
                eventMessage.Event.EventExtraInfo);
        }

        /// <summary>
        /// NotifyHistory variant for recording errors. It marks the history as RecordingError with
        /// Error status and, when the extra info's Name equals the nodeUID of a direct child of the
        /// root, adds that child's name as CameraName. The entry is stored whether or not a camera
        /// was matched.
        /// </summary>
        private async Task HandleRecordingErrorEvent(
            NotifyHistory notifyHistory,
            VSSPLGEventMessage eventMessage,
            ISettingRepository settingRepository)
        {
            notifyHistory.EventType = HealthMonitor.LocalStorage.Models.EventType.RecordingError;
            notifyHistory.HealthStatus = HealthMonitor.LocalStorage.Models.HealthStatus.Error;
            var currentDeviceTree = await vssService.GetLocalHMdeviceTree(_configManager.server, true);
            if (!string.IsNullOrEmpty(eventMessage.Event.EventExtraInfo))
            {
                var recordingErrorInfo = JsonConvert.DeserializeObject<VSSRecordErrorExtraInfo>(eventMessage.Event.EventExtraInfo);
                if (recordingErrorInfo != null)
                {
                    if (!string.IsNullOrEmpty(recordingErrorInfo.Name))
                    {
                        // Name is compared as a node UID, case-sensitively, and only against
                        // first-level children, so a camera deeper in the tree is not matched
                        // here.
                        var matchingNode = currentDeviceTree.children?.FirstOrDefault(x => x.nodeUID
                        == recordingErrorInfo.Name);

                        if (matchingNode != null)
                        {
                            recordingErrorInfo.CameraName = matchingNode.name;
                            eventMessage.Event.EventExtraInfo = JsonConvert.SerializeObject(recordingErrorInfo);
                        }
                    }
                }
            }
            notifyHistory.Content = (JObject)JToken.FromObject(eventMessage);
            await settingRepository.InsertNotifyHistory(notifyHistory);

            _logger.LogDebug("[VSSPLGHostedService] Recording error event processed. Extra info: {EventExtraInfo}",
                eventMessage.Event.EventExtraInfo);
        }

        /// <summary>
        /// SystemEvent variant for recording errors. It produces a record and an agent call only
        /// when Name matches a direct child's nodeUID. For a matched event the agent request is
        /// sent before the record is inserted.
        /// </summary>
        private async Task HandleRecordingErrorEvent(VSSPLGEventMessage eventMessage, ISystemEventRepository systemEventRepository)
        {
            var currentDeviceTree = await vssService.GetLocalHMdeviceTree(_configManager.server, true);
            var systemEvent = new SystemEvent()
            {
                Type = "RECORDING_ERROR",
                DeviceType = "CAMERA",
            };
            if (!string.IsNullOrEmpty(eventMessage.Event.EventExtraInfo))
            {
                var recordingErrorInfo = JsonConvert.DeserializeObject<VSSRecordErrorExtraInfo>(eventMessage.Event.EventExtraInfo);
                if (recordingErrorInfo != null)
                {
                    if (!string.IsNullOrEmpty(recordingErrorInfo.Name))
                    {
                        var matchingNode = currentDeviceTree.children?.FirstOrDefault(x => x.nodeUID
                        == recordingErrorInfo.Name);

                        if (matchingNode != null)
                        {
                            recordingErrorInfo.CameraName = matchingNode.name;
                            eventMessage.Event.EventExtraInfo = JsonConvert.SerializeObject(recordingErrorInfo);
                            systemEvent.nodeUID = matchingNode.nodeUID;
                            systemEvent.Description = recordingErrorInfo.GetDescription();

                            // isRecording compares with exactly "true", case-sensitively, unlike
                            // the camera status handler, which ignores case. isOnline comes from
                            // the tree's connected value.
                            var request = new OnPremiseSystemEventRequest()
                            {
                                deviceId = matchingNode.nodeUID,
                                time = DateTime.UtcNow,
                                type = "RECORDING_ERROR",
                                deviceType = "CAMERA",
                                isOnline = matchingNode.connected,
                                isRecording = string.Equals(matchingNode.isRecording, "true")
                            };

                            await hMAgentService.InvokeSystemEvent(request);
                        }
                    }
                }
            }

            // nodeUID is set only in the matched branch above, so an empty value means no camera
            // was found and the event is logged as skipped rather than stored.
            systemEvent.Content = (JObject)JToken.FromObject(eventMessage);
            if (string.IsNullOrWhiteSpace(systemEvent.nodeUID))
            {
                _logger.LogWarning("[VSSPLGHostedService] Recording error event skipped due to empty nodeUID,eventMessage : {EventMessage}",
                    JsonConvert.SerializeObject(eventMessage));
                return;
            }
            await systemEventRepository.InsertSystemEvent(systemEvent);

            _logger.LogDebug("[VSSPLGHostedService] Recording error event processed. Extra info: {EventExtraInfo}",
                eventMessage.Event.EventExtraInfo);
        }

        /// <summary>
        /// Checks the VSS PLG connection status and attempts reconnection if necessary.
        /// </summary>
        /// <param name="stoppingToken">Token to monitor for cancellation requests</param>
        private async Task CheckVSSPLGConnection(CancellationToken stoppingToken)
        {
            try
            {
                // The state is read from the plugin service on each cycle rather than tracked
                // locally.
                var state = await vssPluginService.GetWebSocketState();

                if (ShouldReconnect(state))
                {
                    _logger.LogInformation(
                        "[VSSPLGHostedService] WebSocket state is {State}, attempting reconnection",
                        state);

                    // While the socket stays unhealthy, each 50-second check starts another
                    // connect attempt.
                    vssPluginService.ConnectAsync(_configManager.server);
                }
                else
                {
                    _logger.LogDebug("[VSSPLGHostedService] WebSocket connection is healthy (State: {State})", state);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here and not rethrown, so a failed check does not trigger the
                // loop's 10-second error delay.
                _logger.LogError(ex, "[VSSPLGHostedService] Error checking VSS PLG connection");
            }
        }

        /// <summary>
        /// Determines if reconnection should be attempted based on WebSocket state.
        /// </summary>
        /// <param name="state">Current WebSocket state</param>
        /// <returns>True if reconnection should be attempted, false otherwise</returns>
        private static bool ShouldReconnect(WebSocketState state)
        {
            // None, CloseSent, CloseReceived, Closed and Aborted all lead to a reconnect; only
            // Open and Connecting are left alone.
            return state != WebSocketState.Open &&
                   state != WebSocketState.Connecting;
        }

        /// <summary>
        /// Called when the service is stopping to perform cleanup operations.
        /// </summary>
        /// <param name="stoppingToken">Token to monitor for cancellation requests</param>
        /// <returns>A task representing the cleanup operation</returns>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("[VSSPLGHostedService] Stopping VSS PLG monitoring service");

            // A failure to disconnect is logged but not rethrown, so base.StopAsync still runs and
            // cancels the token that ExecuteAsync watches.
            try
            {
                // Disconnect from VSS PLG
                await vssPluginService.DisconnectAsync();
                _logger.LogInformation("[VSSPLGHostedService] VSS PLG service stopped successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[VSSPLGHostedService] Error stopping VSS PLG service");
            }

            // The disconnect comes before this call, so the monitoring loop's token is cancelled
            // only after DisconnectAsync has finished or failed.
            await base.StopAsync(stoppingToken);
        }
    }
}
