/*
 * Serves the report pages: time-range queries over the device, recorder, system-info and PoE
 * histories, text for notify and system events, CSV export of query results, and HTML alert mails.
 * Each query turns the filter's time settings into a range through GetTimeRange, then filters by
 * health where the data has it and sorts newest first. The CSV methods project rows onto row
 * classes and pass them to WriteReport, which returns the file path or an empty string. Each alert
 * except the CPU one builds HTML table rows with Row and hands them to SendNotifyMail, which reads
 * the settings and SMTP servers at send time and returns false instead of throwing.
 */
using System.Globalization;
using System.Net;
using System.Text;
using CsvHelper;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Shared.Dto.SystemInfo;
using HealthMonitor.Shared.Service;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;
using Newtonsoft.Json;

namespace HealthMonitor.Server.Services
{
    /// <summary>
    /// Report queries over the stored histories, CSV reports written under the data folder, event
    /// texts, and the alert mails sent through the SMTP servers of the local VSS server to the
    /// recipients of the notify settings.
    /// </summary>
    public class ReportService : IReportService
    {
        private readonly ILogger<ReportService> _logger;
        private readonly IDeviceHistoryRepository _deviceHistoryRepository;
        private readonly INVRHistoryRepository _nvrHistoryRepository;
        private readonly ISystemInfoHistoryRepository _systemInfoHistoryRepository;
        private readonly IPoERepository _poERepository;
        private readonly ISettingRepository _settingRepository;
        private readonly IVSSService _vssService;
        private readonly IStatusService _statusService;
        /// <summary>
        /// Supplies the local VSS server used for the device tree, the SMTP lookup and the alert
        /// texts, and DBPath for the report folder.
        /// </summary>
        private readonly IConfigManager _config;

        public ReportService(ILogger<ReportService> logger,
            IDeviceHistoryRepository deviceHistoryRepository,
            INVRHistoryRepository nvrHistoryRepository,
            ISystemInfoHistoryRepository systemInfoHistoryRepository,
            IPoERepository poERepository,
            ISettingRepository settingRepository,
            IVSSService vssService,
            IStatusService statusService,
            IConfigManager config)
        {
            _logger = logger;
            _deviceHistoryRepository = deviceHistoryRepository;
            _nvrHistoryRepository = nvrHistoryRepository;
            _systemInfoHistoryRepository = systemInfoHistoryRepository;
            _poERepository = poERepository;
            _settingRepository = settingRepository;
            _vssService = vssService;
            _statusService = statusService;
            _config = config;
        }

        // ---------------------------------------------------------------
        // Queries
        // ---------------------------------------------------------------

        /// <summary>
        /// Server gives the chosen server's rows, each with the recorder status of the same minute
        /// when the server has the NVR health API; Device gives the rows of the selected devices.
        /// </summary>
        public async Task<List<DeviceHistory>> QueryDeviceHistories(ReportExploreFilter reportExploreFilter)
        {
            var (startTime, endTime) = GetTimeRange(reportExploreFilter);
            List<DeviceHistory> histories;
            // Device reads the selected devices. Every other data type, Server and NVR included,
            // takes the single-device branch below.
            if (reportExploreFilter.dataType == ReportDataType.Device)
            {
                histories = await _deviceHistoryRepository.GetDevicesHistoriesByTimeRange(reportExploreFilter.selectedDevices.ToList(), startTime, endTime);
            }
            else
            {
                histories = await _deviceHistoryRepository.GetDeviceHistoriesByTimeRange(reportExploreFilter.device, startTime, endTime);
                if (reportExploreFilter.device.hasNVRHealthAPI)
                {
                    // The NVR table and its CSV read nVRInfoHistory without a null check, so a
                    // minute with no recorder sample gets an offline one.
                    var nvrHistories = (await _nvrHistoryRepository.GetNVRHistoriesByTimeRange(reportExploreFilter.device, startTime, endTime))
                        .GroupBy(x => x.CreateAtMin).ToDictionary(x => x.Key, x => x.Last());
                    // The recorder samples are keyed by minute. When several share a minute,
                    // Last() keeps the final one in the repository's order, so ToDictionary never
                    // meets a duplicate key.
                    foreach (var history in histories)
                    {
                        // Matching uses the exact CreateAtMin key. For example, a device row at
                        // 10:05 with recorder samples only at 10:04 and 10:06 gets the offline
                        // placeholder, which carries the row's nodeUID and empty respStats.
                        history.nVRInfoHistory = nvrHistories.TryGetValue(history.CreateAtMin, out var nvr)
                            ? nvr : new NVRInfoHistory { nodeUID = history.nodeUID, isOnline = false, respStats = new NVRRespStats() };
                    }
                }
            }
            // healthType All keeps every row and ONLINE keeps connected rows; any other value
            // keeps the rows whose connected is false. The sort runs after the filter and puts the
            // latest CreatedAt first.
            return histories
                .Where(x => reportExploreFilter.healthType == ReportDataHealthType.All || x.connected == (reportExploreFilter.healthType == ReportDataHealthType.ONLINE))
                .OrderByDescending(x => x.CreatedAt).ToList();
        }

        public async Task<List<SystemInfoHistory>> QuerySystemInfoHistories(ReportExploreFilter reportExploreFilter)
        {
            var (startTime, endTime) = GetTimeRange(reportExploreFilter);
            // Filtered only by the chosen info type and the range; there is no health filter here.
            var histories = await _systemInfoHistoryRepository.GetSystemInfoHistoriesByTimeRange(reportExploreFilter.systemInfoType, startTime, endTime);
            return histories.OrderByDescending(x => x.CreatedAt).ToList();
        }

        public async Task<List<PoEInfoHistory>> QueryPoESwitchHistories(ReportExploreFilter reportExploreFilter)
        {
            var (startTime, endTime) = GetTimeRange(reportExploreFilter);
            var histories = await _poERepository.GetPoEHistoriesByTimeRange(reportExploreFilter.switchDevice, startTime, endTime);
            // Applies the same health rule as the device query, but on isOnline.
            return histories
                .Where(x => reportExploreFilter.healthType == ReportDataHealthType.All || x.isOnline == (reportExploreFilter.healthType == ReportDataHealthType.ONLINE))
                .OrderByDescending(x => x.CreatedAt).ToList();
        }

        /// <summary>
        /// A relative range is counted back from now. The range used is written back into the
        /// filter, because the page mails and exports with the filter's start and end.
        /// </summary>
        private static (DateTime startTime, DateTime? endTime) GetTimeRange(ReportExploreFilter reportExploreFilter)
        {
            var timeFilter = reportExploreFilter.timeFilter;
            if (timeFilter.TimeFilterType == ReportTimeFilterType.Relative)
            {
                // The range is computed in local time, and the same now value is used for both
                // ends, so the span is exact.
                var now = DateTime.Now;
                timeFilter.EndTime = now;
                // For example, OneDay at 14:00 gives 14:00 of the previous day up to now. Month on
                // 31 March gives 28 or 29 February, because AddMonths clamps the day. Any unlisted
                // unit falls back to the last 30 minutes.
                timeFilter.StartTime = timeFilter.RelativeValue switch
                {
                    ReportTimeRelativeUnitType.OneHour => now.AddHours(-1),
                    ReportTimeRelativeUnitType.ThreeHour => now.AddHours(-3),
                    ReportTimeRelativeUnitType.SixHour => now.AddHours(-6),
                    ReportTimeRelativeUnitType.TwelveHour => now.AddHours(-12),
                    ReportTimeRelativeUnitType.OneDay => now.AddDays(-1),
                    ReportTimeRelativeUnitType.TwoDay => now.AddDays(-2),
                    ReportTimeRelativeUnitType.SevenDay => now.AddDays(-7),
                    ReportTimeRelativeUnitType.Month => now.AddMonths(-1),
                    _ => now.AddMinutes(-30)
                };
            }
            // An absolute range uses the filter's own times. A missing start becomes
            // DateTime.MinValue, which leaves the range open at the beginning, and a null end is
            // passed on as null.
            return (timeFilter.StartTime ?? DateTime.MinValue, timeFilter.EndTime);
        }

        public async Task<List<VSSDevice>> GetVSSDeviceFromHistory()
        {
            return await _deviceHistoryRepository.GetDeviceUIDAndNameList();
        }

        /// <summary>
        /// The servers of the local VSS tree (the root first), then every other device with rootUID
        /// set to its parent server.
        /// </summary>
        public async Task<List<VSSDevice>> GetVSSDeviceFromLocal()
        {
            var tree = await _vssService.GetLocalHMdeviceTree(_config.server, true);
            // Servers come before cameras in the result because of the Concat order.
            return _vssService.FilterDevices(tree, VSSDeviceType.Server)
                .Concat(_vssService.FilterDevices(tree, VSSDeviceType.Cameras)).ToList();
        }

        public async Task<List<PoESwitch>> GetPoESwitch()
        {
            return await _poERepository.GetAllPoESwitchDevice();
        }

        // ---------------------------------------------------------------
        // Event texts
        // ---------------------------------------------------------------

        public string GetDescription(NotifyHistory notifyHistory)
        {
            try
            {
                // Each case returns its own text only when the content parses to a non-null
                // object. Otherwise it breaks out to the generic "EventType : EventKey" text at
                // the end, which all other event types also get; a parse exception is logged and
                // ends there too.
                switch (notifyHistory.EventType)
                {
                    case EventType.LocalVSSLoginError:
                        {
                            var info = GetExtraInfo<VSSLoginFailExtraInfo>(notifyHistory);
                            if (info != null) return info.GetDescription();
                            break;
                        }
                    case EventType.LocalVSSRecordingError:
                        {
                            var info = GetExtraInfo<VSSRecordErrorExtraInfo>(notifyHistory);
                            if (info != null) return info.GetDescription();
                            break;
                        }
                    case EventType.LoginError:
                        {
                            // For LoginError the content is the error object itself, not a plugin
                            // event message as in the two local VSS cases.
                            var info = notifyHistory.Content?.ToObject<NVRLoginError>();
                            if (info != null) return info.GetDescription();
                            break;
                        }
                    case EventType.SMART:
                        // The key is recordingGroup_driveLetter_serial.
                        return $"S.M.A.R.T. {notifyHistory.HealthStatus} : {notifyHistory.EventKey}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReportService GetDescription Exception :" + ex.Message);
            }
            return $"{notifyHistory.EventType} : {notifyHistory.EventKey}";
        }

        /// <summary>
        /// The plugin events store the whole event message; its EventExtraInfo is JSON text.
        /// </summary>
        private static T? GetExtraInfo<T>(NotifyHistory notifyHistory) where T : class
        {
            // Each step is null-conditional, so missing content, event or extra info yields null
            // and the caller falls back to the generic text. Malformed JSON throws instead, and
            // GetDescription catches it.
            var extraInfo = notifyHistory.Content?.ToObject<VSSPLGEventMessage>()?.Event?.EventExtraInfo;
            return string.IsNullOrEmpty(extraInfo) ? null : JsonConvert.DeserializeObject<T>(extraInfo);
        }

        public DateTime GetEventTime(NotifyHistory notifyHistory)
        {
            return notifyHistory.CreatedAt;
        }

        /// <summary>
        /// A stored Description is used as it is. Otherwise the text joins the device type and
        /// event type, then adds a colon and the device's name, or its nodeUID when device is null.
        /// For example, with no description, no device and nodeUID "n1", it gives "{DeviceType}
        /// {Type} : n1".
        /// </summary>
        public string GetDescription(SystemEvent notifyHistory)
        {
            if (!string.IsNullOrEmpty(notifyHistory.Description))
            {
                return notifyHistory.Description;
            }
            var name = notifyHistory.device?.name ?? notifyHistory.nodeUID;
            return string.IsNullOrEmpty(name) ? $"{notifyHistory.DeviceType} {notifyHistory.Type}" : $"{notifyHistory.DeviceType} {notifyHistory.Type} : {name}";
        }

        public DateTime GetEventTime(SystemEvent notifyHistory)
        {
            return notifyHistory.CreatedAt;
        }

        // ---------------------------------------------------------------
        // CSV reports
        // ---------------------------------------------------------------

        /// <summary>
        /// Server rows are written as stored, NVR rows with the recorder status and Device rows
        /// with recording state and modes as display text.
        /// </summary>
        public async Task<string> GenerateDeviceReport(List<DeviceHistory> deviceHistories, ReportDataType reportDataType)
        {
            // Server rows keep DeviceHistory's own shape, with StationHistoryMap naming the
            // columns. NVR rows read nVRInfoHistory, which QueryDeviceHistories fills only for a
            // device with the NVR health API. Device and any other type take the default branch.
            switch (reportDataType)
            {
                case ReportDataType.Server:
                    return await WriteReport("Server", deviceHistories, csv => csv.Context.RegisterClassMap<StationHistoryMap>());
                case ReportDataType.NVR:
                    return await WriteReport("NVR", deviceHistories.Select(x => new NVRHistoryCSVData(x)));
                default:
                    return await WriteReport("Device", deviceHistories.Select(x => new DeviceHistoryCSVData(x)), csv => csv.Context.RegisterClassMap<DeviceHistoryMap>());
            }
        }

        public async Task<string> GenerateSystemInfoReport(List<SystemInfoHistory> deviceHistories, SystemInfoType systemInfoType)
        {
            // CPU writes one row per history. Every other type is treated as S.M.A.R.T., and
            // histories without hddContent are left out.
            if (systemInfoType == SystemInfoType.CPU)
            {
                return await WriteReport("System_CPU", deviceHistories.Select(x => new CPUInfoHistory(x)));
            }
            return await WriteReport("System_SMART",
                deviceHistories.Where(x => x.hddContent != null).Select(x => new SMARTDiskInfoHistory(x)));
        }

        public async Task<string> GeneratePoESwitchReport(List<PoEInfoHistory> deviceHistories)
        {
            return await WriteReport("PoESwitch", deviceHistories.Select(x => new PoEInfoHistoryCSV(x)));
        }

        /// <summary>
        /// Writes the rows to DBPath/Health Monitoring/Report/{name}_{time}.csv and returns the
        /// path, or an empty string when the file could not be written. Without a map the row
        /// class's own attributes name the columns.
        /// </summary>
        private async Task<string> WriteReport<T>(string name, IEnumerable<T> rows, Action<CsvWriter>? map = null)
        {
            try
            {
                // A null DBPath puts the reports under the program's folder. CreateDirectory does
                // nothing when the folder already exists.
                var folder = Path.Combine(_config.DBPath ?? AppContext.BaseDirectory, "Health Monitoring", "Report");
                Directory.CreateDirectory(folder);
                // The timestamp runs down to milliseconds, so names look like NVR_ followed by 17
                // digits, and two reports of the same kind made in different milliseconds get
                // separate files.
                var path = Path.Combine(folder, $"{name}_{DateTime.Now:yyyyMMddHHmmssfff}.csv");
                // Passing false overwrites instead of appending, and UTF8Encoding(true) writes a
                // UTF-8 byte order mark at the start of the file.
                using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
                using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
                {
                    // The class map has to be registered before any record is written, because the
                    // header is written from it at that point.
                    map?.Invoke(csv);
                    // The rows are enumerated here, so the Select projections in the callers run
                    // while writing, and an exception in them is caught below.
                    await csv.WriteRecordsAsync(rows);
                }
                _logger.LogInformation("ReportService WriteReport : " + path);
                return path;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReportService WriteReport Exception :" + ex.Message);
                // A failure is reported to the caller only as an empty path; the exception itself
                // goes to the log.
                return "";
            }
        }

        // ---------------------------------------------------------------
        // Alert mails
        // ---------------------------------------------------------------

        public async Task<bool> SendCPUAlertNotifyMail(List<CPUStatus> cpuUsages)
        {
            // Unlike the other alerts, this one does not go through SendNotifyMail.
            return await _statusService.SendCPUAlertNotifyMail(cpuUsages, _config.server);
        }

        public async Task<bool> SendSmartDiskNotifyMail(ServerHDDInfo serverHDDInfo, VolumeList volumeList, HDD hDD)
        {
            // Row HTML-encodes each label and value, so the disk model, serial and path text
            // cannot break the table markup. Recording Group falls back to recordingGroup when
            // groupName is null.
            var rows = Row("Disk", $"{hDD.Model} ({hDD.Serial})")
                + Row("Status", hDD.healthStatus.ToString())
                + Row("Driver Letters", string.Join(" ", hDD.DriverLetters))
                + Row("Recording Group", serverHDDInfo.groupName ?? serverHDDInfo.recordingGroup)
                + Row("Recording Path", volumeList.recordingPath)
                + Row("Used", $"{volumeList.usedPercentage}% ({volumeList.remainingSpace} / {volumeList.totalSpace})");
            return await SendNotifyMail("S.M.A.R.T. disk alert", $"A recording disk of {Environment.MachineName} reports an unhealthy S.M.A.R.T. status:", rows);
        }

        public async Task<bool> SendNVRLoginNotifyMail(VSSDevice device, CyberSecurity oldResp, NvrHealthStatusResp newResp)
        {
            // Each count is shown as old -> new. For example, "2 -> 5" means three more local
            // password failures were counted since oldResp.
            var rows = Row("Name", device.name)
                + Row("IP", device.ip)
                + Row("Model name", device.model)
                + Row("Local Password Errors", $"{oldResp.localPasswordErrors} -> {newResp.cyberSecurity.localPasswordErrors}")
                + Row("Web Password Errors", $"{oldResp.webPasswordErrors} -> {newResp.cyberSecurity.webPasswordErrors}");
            return await SendNotifyMail("NVR login failure", "Failed logins were counted on an NVR:", rows);
        }

        public async Task<bool> SendDeviceConnectedNotifyMail(List<VSSDevice> devices)
        {
            // Builds one row per device, with the name as the label. An empty list still sends a
            // mail, with an empty table.
            var rows = string.Concat(devices.Select(x => Row(x.name, $"{x.ip} {x.model} ({x.rootName})")));
            return await SendNotifyMail("Device disconnected", "These devices lost their connection:", rows);
        }

        public async Task<bool> SendLocalVMSConnectedNotifyMail()
        {
            var rows = Row("Server", $"{_config.server.ip}:{_config.server.port}");
            return await SendNotifyMail("Local VMS disconnected", $"The local VMS of {Environment.MachineName} lost its connection:", rows);
        }

        public async Task<bool> SendLocalVSSLoginErrorNotifyMail(List<NotifyHistory> notifyHistories)
        {
            // Each row pairs the event time, formatted to the second, with GetDescription's text,
            // so content that cannot be parsed still yields a "type : key" row.
            var rows = string.Concat(notifyHistories.Select(x => Row($"{GetEventTime(x):yyyy/MM/dd HH:mm:ss}", GetDescription(x))));
            return await SendNotifyMail("VSS login failure", "Failed logins on the local VSS:", rows);
        }

        public async Task<bool> SendLocalVSSRecordingErrorNotifyMail(List<NotifyHistory> notifyHistories)
        {
            var rows = string.Concat(notifyHistories.Select(x => Row($"{GetEventTime(x):yyyy/MM/dd HH:mm:ss}", GetDescription(x))));
            return await SendNotifyMail("VSS recording error", "Recording errors on the local VSS:", rows);
        }

        /// <summary>
        /// Both cells are encoded here, so callers pass raw text. SendNotifyMail encodes only the
        /// intro and inserts the rows as they are.
        /// </summary>
        private static string Row(string name, string value)
        {
            return $"<tr><td>{WebUtility.HtmlEncode(name)}</td><td>{WebUtility.HtmlEncode(value)}</td></tr>";
        }

        /// <summary>
        /// Sends one alert to the notify settings' recipient and CC through the SMTP servers of the
        /// local VSS server; false when it could not be sent.
        /// </summary>
        private async Task<bool> SendNotifyMail(string title, string intro, string rows)
        {
            try
            {
                // The settings and SMTP servers are read on every send, so a change applies to the
                // next mail without a restart.
                var setting = await _settingRepository.GetNotifySetting();
                var smtpServers = await _vssService.GetSMTPServers(_config.server);
                var html = $"<p>{WebUtility.HtmlEncode(intro)}</p><table>{rows}</table><p>-----------------------<br>This is an automatically generated email from VSS Health Monitoring.</p>";
                // Sends one recipient and one CC entry from the notify settings, and returns
                // SendMail's boolean result as it is. Any exception, including one from the reads
                // above, ends in false.
                var result = SMTPHelper.SendMail(smtpServers, new List<string> { setting.Recipient }, new List<string> { setting.CCRecipient },
                    setting.Sender, $"[Health Monitoring] {title}", html);
                _logger.LogInformation($"ReportService SendNotifyMail {title} : {result}");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReportService SendNotifyMail Exception :" + ex.Message);
                return false;
            }
        }
    }
}
