/*
 * Builds an HTML daily status email for the monitoring server and sends it over SMTP, either to
 * the recipients stored in the notification settings or to a recipient the caller supplies for a
 * test. Both send paths call BuildHtmlBodyAsync, which writes a header, five data sections in a
 * fixed order and a footer into one StringBuilder. The header opens nested layout tables that only
 * the footer closes, so each section emits one complete table row in between. Each section queries
 * its own injected service and shows a "Data unavailable" message when that query throws, and a
 * second fallback layer wraps each section, so a failing source does not stop the rest of the
 * email. The sender comes from settings or from the first SMTP server's username after validation,
 * and recipient strings are split on semicolons.
 */
using System.Text;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Shared.Dto.System;
using HealthMonitor.Shared.Dto.SystemInfo;
using HealthMonitor.Shared.Service;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Services;
using HealthMonitor.LocalStorage.Models;
using System.Web;
using Meltalix.Shared.ServiceAPILib.Util;
using System.Net.NetworkInformation;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Server.Services
{
    /// <summary>
    /// Holds only readonly injected services plus one static validator, and every HTML buffer is a
    /// local StringBuilder, so calls share no mutable per-report state through the instance.
    /// </summary>
    public class DailyReportEmailService : IDailyReportEmailService
    {
        /// <summary>
        /// Each dependency feeds a different part of the report: settings supply recipients and
        /// sender, performance data fills the system and network sections, the VSS service supplies
        /// device stats, storage and SMTP servers, and the event repository and report service
        /// supply the events table.
        /// </summary>
        private readonly ILogger<DailyReportEmailService> _logger;
        private readonly ISettingRepository _settingRepository;
        private readonly IPerformanceService _performanceService;
        private readonly IVSSService _vssService;
        private readonly IStatusService _statusService;
        /// <summary>
        /// Supplies the server identifier passed to every VSS call and the application version
        /// printed in the footer.
        /// </summary>
        private readonly IConfigManager _config;
        private readonly ISystemEventRepository _systemEventRepository;
        private readonly IReportService _reportService;

        // Cached static instance shared by all sender validations
        private static readonly EmailAddressAttribute _emailAttr = new();

        /// <summary>
        /// Assigns the injected services without checks; every later call assumes each one is
        /// present.
        /// </summary>
        public DailyReportEmailService(
            ILogger<DailyReportEmailService> logger,
            ISettingRepository settingRepository,
            IPerformanceService performanceService,
            IVSSService vssService,
            IStatusService statusService,
            IConfigManager config,
            ISystemEventRepository systemEventRepository,
            IReportService reportService)
        {
            _logger = logger;
            _settingRepository = settingRepository;
            _performanceService = performanceService;
            _vssService = vssService;
            _statusService = statusService;
            _config = config;
            _systemEventRepository = systemEventRepository;
            _reportService = reportService;
        }

        // ---------------------------------------------------------------
        // Public static utilities
        // ---------------------------------------------------------------

        public static List<int> ParseHoursStatic(string? hoursString)
        {
            // Null, empty or whitespace-only input returns a new empty list instead of throwing.
            if (string.IsNullOrWhiteSpace(hoursString))
                return new List<int>();

            // Keeps tokens in input order and keeps duplicates, silently dropping anything that is
            // not an integer from 0 to 23; for example " 7, 25,x,13,7" yields [7, 13, 7].
            var result = new List<int>();
            foreach (var h in hoursString.Split(','))
            {
                // Trim lets spaces around commas pass, and the range check rejects values such as
                // 24 or -1 that parse as integers.
                if (int.TryParse(h.Trim(), out var hour) && hour >= 0 && hour <= 23)
                    result.Add(hour);
            }
            return result;
        }

        /// <summary>
        /// Maps a percentage to one of three colors, checked from the highest band down: 85 gives
        /// "#c62828", 60 gives "#e65100" because the bound is inclusive, and 59.9 or any negative
        /// value falls through to "#2e7d32". CPU, memory, network and storage cells all use it, so
        /// changing the bands recolors all of them.
        /// </summary>
        public static string GetUsageColorStatic(double percent) => percent switch
        {
            >= 80 => "#c62828",
            >= 60 => "#e65100",
            _ => "#2e7d32"
        };

        public static string? ResolveEffectiveSender(string? configSender, List<SMTPServer> smtpServers)
        {
            // Accept sender only if it is both non-empty AND a valid email address;
            // missing, empty, or invalid (no @ or no domain) all fall back to SMTP username.
            if (!string.IsNullOrWhiteSpace(configSender) &&
                _emailAttr.IsValid(configSender))
                return configSender;

            // Only the first SMTP server's username is considered as a fallback; later servers are
            // never consulted even when their usernames would pass validation.
            var candidate = smtpServers.FirstOrDefault()?.username;
            if (!string.IsNullOrWhiteSpace(candidate) && _emailAttr.IsValid(candidate))
                return candidate;

            // Null tells both send methods to log and abort without calling SMTPHelper.
            return null;
        }

        /// <summary>
        /// Must be the first text appended: it opens the html and body elements, the full-width
        /// outer table and the 660-pixel inner table, and adds the blue title row. The inner table
        /// is left open so sections can append their own rows and BuildFooterStatic can close it.
        /// </summary>
        public static string BuildHeaderStatic(DateTime now, string hostname) =>
            """
            <!DOCTYPE html>
            <html lang="en"><head><meta charset="UTF-8"/>
            <meta name="viewport" content="width=device-width,initial-scale=1.0"/>
            <title>VSS Health Monitoring - Daily Status Report</title></head>
            <body style="margin:0;padding:0;background-color:#f0f0f0;font-family:Arial,Helvetica,sans-serif;font-size:14px;color:#212121;">
            <table width="100%" cellpadding="0" cellspacing="0" border="0" bgcolor="#f0f0f0">
            <tr><td align="center" style="padding:20px 10px;">
            <table width="660" cellpadding="0" cellspacing="0" border="0" bgcolor="#ffffff"
              style="width:660px;border:1px solid #cccccc;">
            <tr><td bgcolor="#1565C0" style="background-color:#1565C0;padding:20px 28px;">
            <table width="100%" cellpadding="0" cellspacing="0" border="0"><tr>
            <td><p style="margin:0;font-size:18px;font-weight:bold;color:#ffffff;">VSS Health Monitoring</p>
            <p style="margin:4px 0 0;font-size:13px;color:#BBDEFB;">Daily Status Report</p></td>
            <td align="right" valign="top">
            <p style="margin:0;font-size:12px;color:#BBDEFB;">{REPORT_DATE}&nbsp;&nbsp;{REPORT_TIME}</p>
            <p style="margin:4px 0 0;font-size:11px;color:#90CAF9;">{HOSTNAME}</p>
            </td></tr></table></td></tr>
            """.Replace("{REPORT_DATE}", now.ToString("yyyy-MM-dd"))
               .Replace("{REPORT_TIME}", now.ToString("HH:mm"))
               .Replace("{HOSTNAME}", hostname);

        /// <summary>
        /// Must be appended last. Its final line closes the inner table, the outer cell, row and
        /// table, then body and html, matching what BuildHeaderStatic opened.
        /// </summary>
        public static string BuildFooterStatic(DateTime now, string appVersion) =>
            """
            <tr><td style="padding:16px 20px 20px;">
            <table width="100%" cellpadding="0" cellspacing="0" border="0" style="border-top:1px solid #dddddd;">
            <tr><td style="padding-top:10px;font-size:11px;color:#999999;">
            Report generated: {GENERATED_TIME}<br>
            VSS Health Monitoring Agent &bull; This is an automated daily report. Do not reply to this email.</td>
            <td align="right" valign="bottom" style="padding-top:10px;">
            <p style="margin:0;font-size:11px;font-weight:bold;color:#1565C0;">VSS Health Monitor</p>
            <p style="margin:2px 0 0;font-size:10px;color:#999999;">{APP_VERSION}</p>
            </td></tr></table></td></tr>
            </table></td></tr></table></body></html>
            """.Replace("{GENERATED_TIME}", now.ToString("yyyy-MM-dd HH:mm:ss"))
               .Replace("{APP_VERSION}", appVersion);

        /// <summary>
        /// Returns a standalone blue bar table that callers place inside their own section cell.
        /// Title and badge are interpolated as raw markup, so callers pass literal titles and badge
        /// HTML they have built themselves.
        /// </summary>
        public static string BuildSectionHeaderStatic(string title, string? badgeHtml = null)
        {
            var sb = new StringBuilder();
            sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\">");
            sb.Append("<tr><td bgcolor=\"#1565C0\" style=\"background-color:#1565C0;padding:6px 12px;\">");
            // With a badge, a two-cell table puts the title on the left and the badge on the
            // right; without one, a single paragraph holds the title. Empty and null badges are
            // treated the same.
            if (!string.IsNullOrEmpty(badgeHtml))
            {
                sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr>");
                sb.Append($"<td style=\"font-size:11px;font-weight:bold;color:#ffffff;text-transform:uppercase;\">{title}</td>");
                sb.Append($"<td align=\"right\" style=\"font-size:11px;color:#BBDEFB;\">{badgeHtml}</td>");
                sb.Append("</tr></table>");
            }
            else
            {
                sb.Append($"<p style=\"margin:0;font-size:11px;font-weight:bold;color:#ffffff;text-transform:uppercase;\">{title}</p>");
            }
            sb.Append("</td></tr></table>");
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // Main HTML body builder
        // ---------------------------------------------------------------

        public async Task<string> BuildHtmlBodyAsync()
        {
            // One timestamp feeds both header and footer, so the two show the same moment even if
            // building the sections takes a while.
            var now = DateTime.Now;
            var sb = new StringBuilder();
            sb.Append(BuildHeaderStatic(now, Environment.MachineName));

            // --- VSS Overview section ---
            try
            {
                // Each section already catches failures of its own data calls, so this outer catch
                // only sees exceptions thrown outside those inner blocks. BuildFallbackSection
                // then emits a complete row, which keeps the table nesting balanced.
                sb.Append(await BuildVSSOverviewSectionAsync());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: VSS Overview section failed");
                // The exception message is HTML-encoded inside BuildFallbackSection before it is
                // written into the email.
                sb.Append(BuildFallbackSection("VSS Overview", ex.Message));
            }

            // --- System Overview section ---
            try
            {
                sb.Append(await BuildSystemOverviewSectionAsync());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: System Overview section failed");
                sb.Append(BuildFallbackSection("System Overview", ex.Message));
            }

            // --- System Events section ---
            try
            {
                sb.Append(await BuildSystemEventsSectionAsync());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: System Events section failed");
                sb.Append(BuildFallbackSection("System Events", ex.Message));
            }

            // --- Network Usage section ---
            try
            {
                sb.Append(await BuildNetworkSectionAsync());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: Network Usage section failed");
                sb.Append(BuildFallbackSection("Network Usage", ex.Message));
            }

            // --- Storage Usage section ---
            try
            {
                sb.Append(await BuildStorageSectionAsync());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: Storage Usage section failed");
                sb.Append(BuildFallbackSection("Storage Usage", ex.Message));
            }

            // The footer closes the tables opened by the header, so nothing may be appended after
            // it.
            sb.Append(BuildFooterStatic(now, _config.ApplicationVersion));
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // Send methods
        // ---------------------------------------------------------------

        public async Task<bool> SendDailyReportAsync()
        {
            // The checks run in a fixed order: settings, recipient, HTML body, SMTP servers,
            // sender. Each failed check logs a warning and returns false. Any exception, including
            // one from the repository or from SMTPHelper, is logged as an error and also yields
            // false, so callers only ever see true or false.
            try
            {
                var setting = await _settingRepository.GetNotifySetting();
                if (setting == null)
                {
                    _logger.LogWarning("DailyReport: NotifySetting is null, skipping send");
                    return false;
                }
                if (string.IsNullOrWhiteSpace(setting.DailyReportRecipient))
                {
                    _logger.LogWarning("DailyReport: DailyReportRecipient is empty, skipping send");
                    return false;
                }

                var now = DateTime.Now;
                // The whole body is rendered before SMTP servers are looked up, so a missing SMTP
                // configuration is found only after all section queries have run.
                var html = await BuildHtmlBodyAsync();
                // The subject date is formatted from this method's own DateTime.Now, not from the
                // timestamp used inside the body.
                var subject = "[Health Monitoring] Daily Status Report {DATE}"
                    .Replace("{DATE}", now.ToString("yyyy-MM-dd"));

                var smtpServers = await _vssService.GetSMTPServers(_config.server);
                if (!smtpServers.Any())
                {
                    _logger.LogWarning("DailyReport: no SMTP servers configured");
                    return false;
                }

                // Uses the sender from stored settings; when it is missing or invalid,
                // ResolveEffectiveSender falls back to the first SMTP server's username.
                var effectiveSender = ResolveEffectiveSender(setting.Sender, smtpServers);
                if (effectiveSender == null)
                {
                    _logger.LogWarning("DailyReport: no valid sender address resolved; skipping send.");
                    return false;
                }

                // Splits on semicolons, trimming each entry and dropping empty ones, so "a; b;;"
                // becomes ["a", "b"]. A value made only of separators passes the whitespace check
                // above but produces an empty list here.
                var recipients = setting.DailyReportRecipient
                    .Split([';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();

                // Passes an empty list as the fourth argument, and logs the boolean result before
                // returning it unchanged.
                var result = SMTPHelper.SendMail(smtpServers, recipients, [], effectiveSender, subject, html);
                _logger.LogInformation("DailyReport: SendMail result = {Result}", result);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DailyReport: SendDailyReportAsync failed");
                return false;
            }
        }

        /// <summary>
        /// Test-send entry point.
        /// Does NOT read from DB; caller supplies recipient/sender directly to avoid touching saved settings.
        /// Subject includes "[TEST]" so recipients can distinguish it from real reports.
        /// </summary>
        public async Task<bool> SendTestReportAsync(string recipient, string? sender)
        {
            // This check runs outside the try block, so an empty recipient returns false before
            // any data is queried or rendered.
            if (string.IsNullOrWhiteSpace(recipient))
            {
                _logger.LogWarning("SendTestReportAsync: recipient is empty, skipping.");
                return false;
            }

            try
            {
                var now     = DateTime.Now;
                var html    = await BuildHtmlBodyAsync();
                // The date placeholder is replaced with the date in yyyy-MM-dd format followed by
                // " [TEST]", so the test subject is the daily subject with that suffix.
                var subject = "[Health Monitoring] Daily Status Report {DATE}"
                    .Replace("{DATE}", $"{now:yyyy-MM-dd} [TEST]");

                var smtpServers = await _vssService.GetSMTPServers(_config.server);
                if (!smtpServers.Any())
                {
                    _logger.LogWarning("SendTestReportAsync: No SMTP servers configured.");
                    return false;
                }

                // A null or invalid sender from the caller goes through the same fallback to the
                // first SMTP server's username as the scheduled send.
                var effectiveSender = ResolveEffectiveSender(sender, smtpServers);
                if (effectiveSender == null)
                {
                    _logger.LogWarning("SendTestReportAsync: no valid sender address resolved.");
                    return false;
                }
                // Recipients are parsed exactly as in the daily send: semicolon-separated,
                // trimmed, empty entries removed.
                var recipients      = recipient
                    .Split([';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();

                // Unlike the daily send, the SendMail result is returned without being logged.
                return SMTPHelper.SendMail(smtpServers, recipients, [], effectiveSender, subject, html);
            }
            catch (Exception ex)
            {
                // The message is also passed as a structured log parameter, alongside the full
                // exception.
                _logger.LogError(ex, "SendTestReportAsync failed: {Message}", ex.Message);
                return false;
            }
        }

        // ===============================================================
        // Section builders
        // ===============================================================

        private async Task<string> BuildVSSOverviewSectionAsync()
        {
            // The opening cell row and the closing "</td></tr>" sit outside the try, so the
            // section stays well-formed whether the stats table or the unavailable message is
            // written between them.
            var sb = new StringBuilder();
            sb.Append("<tr><td style=\"padding:16px 20px 0;\">");
            sb.Append(BuildSectionHeaderStatic("VSS Overview"));

            try
            {
                // The device tree has to be fetched first because GetStats computes its counts
                // from that tree rather than querying separately.
                var tree = await _vssService.GetLocalHMdeviceTree(_config.server, true);
                var stats = await _vssService.GetStats(tree);

                // Unlike the other sections, this table uses border="1" so the two 50% columns get
                // a visible cell border; border-top:none joins it to the header bar above.
                sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"1\" style=\"border:1px solid #cccccc;border-top:none;border-collapse:collapse;\">");
                sb.Append("<tr>");

                // --- Server column ---
                sb.Append("<td width=\"50%\" valign=\"top\" style=\"padding:14px 18px;border-right:1px solid #cccccc;\">");
                sb.Append("<p style=\"margin:0 0 8px;font-size:12px;font-weight:bold;color:#1565C0;text-transform:uppercase;\">Server</p>");
                sb.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\">");
                sb.Append($"<tr><td style=\"font-size:12px;color:#757575;padding-right:12px;\">Total</td><td style=\"font-size:16px;font-weight:bold;color:#212121;\">{stats.serverCount}</td></tr>");
                sb.Append($"<tr><td style=\"padding-right:12px;\"><span style=\"background-color:#e8f5e9;color:#2e7d32;font-size:11px;font-weight:bold;padding:2px 7px;\">Online</span></td><td style=\"font-size:20px;font-weight:bold;color:#2e7d32;\">{stats.connectedServerCount}</td></tr>");
                sb.Append($"<tr><td style=\"padding-right:12px;\"><span style=\"background-color:#ffebee;color:#c62828;font-size:11px;font-weight:bold;padding:2px 7px;\">Offline</span></td><td style=\"font-size:20px;font-weight:bold;color:#c62828;\">{stats.disconnectedServerCount}</td></tr>");
                sb.Append("</table></td>");

                // --- Camera column ---
                sb.Append("<td width=\"50%\" valign=\"top\" style=\"padding:14px 18px;\">");
                sb.Append("<p style=\"margin:0 0 8px;font-size:12px;font-weight:bold;color:#1565C0;text-transform:uppercase;\">Camera</p>");
                sb.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\">");
                // Camera rows add a Recording count after Online and Offline; all numbers are
                // printed exactly as GetStats returns them.
                sb.Append($"<tr><td style=\"font-size:12px;color:#757575;padding-right:12px;\">Total</td><td style=\"font-size:16px;font-weight:bold;color:#212121;\">{stats.deviceCount}</td></tr>");
                sb.Append($"<tr><td style=\"padding-right:12px;\"><span style=\"background-color:#e8f5e9;color:#2e7d32;font-size:11px;font-weight:bold;padding:2px 7px;\">Online</span></td><td style=\"font-size:20px;font-weight:bold;color:#2e7d32;\">{stats.connectedDeviceCount}</td></tr>");
                sb.Append($"<tr><td style=\"padding-right:12px;\"><span style=\"background-color:#ffebee;color:#c62828;font-size:11px;font-weight:bold;padding:2px 7px;\">Offline</span></td><td style=\"font-size:20px;font-weight:bold;color:#c62828;\">{stats.disconnectedDeviceCount}</td></tr>");
                sb.Append($"<tr><td style=\"padding-right:12px;\"><span style=\"background-color:#e3f2fd;color:#1565C0;font-size:11px;font-weight:bold;padding:2px 7px;\">Recording</span></td><td style=\"font-size:20px;font-weight:bold;color:#1565C0;\">{stats.recordingDeviceCount}</td></tr>");
                sb.Append("</table></td>");

                sb.Append("</tr></table>");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: could not retrieve VSS stats");
                // On failure the section header has already been appended, so the reader still
                // sees the title above the message.
                sb.Append("<p style=\"color:#9e9e9e;font-size:12px;\">Data unavailable</p>");
            }

            sb.Append("</td></tr>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders a single-row table for the local machine: computer name, uptime, CPU and memory
        /// usage with threshold colors, TCP and UDP connection counts, and the time the figures
        /// were captured.
        /// </summary>
        private async Task<string> BuildSystemOverviewSectionAsync()
        {
            var sb = new StringBuilder();
            sb.Append("<tr><td style=\"padding:14px 20px 0;\">");
            sb.Append(BuildSectionHeaderStatic("System Overview"));

            try
            {
                // All four queries are started before any await, so they run concurrently rather
                // than one after another.
                var cpuTask = _performanceService.GetLocalCPUStatus();
                var memTask = _performanceService.GetLocalMemoryStatus();
                var osTask = _performanceService.GetOperatingSystemStatusByOverview();
                var sesTask = _performanceService.GetSessionStatus();

                // WhenAll throws if any of the four tasks faults, which sends control to the catch
                // below and replaces the whole table with the unavailable message.
                await Task.WhenAll(cpuTask, memTask, osTask, sesTask);

                // The tasks have already completed after WhenAll, so reading Result here does not
                // block.
                var cpu = cpuTask.Result;
                var mem = memTask.Result;
                var os = osTask.Result;
                var ses = sesTask.Result;

                var uptimeStr = FormatUptime(os.LastBootUpTime);
                var cpuColor = GetUsageColorStatic(cpu.Value);
                // Color is chosen from the numeric UsagePercentValue, while the cell text shows
                // the UsagePercent value as the service provides it.
                var memColor = GetUsageColorStatic(mem.UsagePercentValue);
                var memFmt = FormatKB(mem.UsedMemory);
                // Captured while rendering, so it shows when the email was built, not when the
                // performance service sampled its data.
                var capturedAt = DateTime.Now.ToString("HH:mm:ss");

                sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border:1px solid #cccccc;border-top:none;border-collapse:collapse;\">");

                // --- Header row ---
                sb.Append("<tr bgcolor=\"#e3f2fd\" style=\"background-color:#e3f2fd;\">");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Computer Name</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Uptime</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">CPU Usage</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Memory Usage</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">TCP Conn.</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">UDP Conn.</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Last Updated</td>");
                sb.Append("</tr>");

                // --- Data row ---
                sb.Append("<tr bgcolor=\"#ffffff\">");
                // The name comes from the OS status and falls back to the local machine name when
                // null, and it is encoded before insertion.
                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\" style=\"padding:7px 10px;font-size:12px;font-weight:bold;color:#212121;border-bottom:1px solid #eeeeee;\">{E(os.CSName ?? Environment.MachineName)}</td>");
                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{uptimeStr}</td>");
                // F1 gives one decimal place, so a CPU value of 83.27 shows as "83.3%" in the
                // color for 80 and above.
                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;font-weight:bold;color:{cpuColor};border-bottom:1px solid #eeeeee;\">{cpu.Value:F1}%</td>");
                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;font-weight:bold;color:{memColor};border-bottom:1px solid #eeeeee;\">{mem.UsagePercent} ({memFmt})</td>");
                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{ses.TotalTCPConnections}</td>");
                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{ses.TotalUDPConnections}</td>");
                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#757575;border-bottom:1px solid #eeeeee;\">{capturedAt}</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: could not retrieve system overview data");
                sb.Append("<p style=\"color:#9e9e9e;font-size:12px;\">Data unavailable</p>");
            }

            sb.Append("</td></tr>");
            return sb.ToString();
        }

        /// <summary>
        /// The section header is built inside the try because its badge carries the event count, so
        /// a failed query produces a different header, with a fixed badge, in the catch branch.
        /// </summary>
        private async Task<string> BuildSystemEventsSectionAsync()
        {
            var sb = new StringBuilder();
            sb.Append("<tr><td style=\"padding:14px 20px 0;\">");

            // The 24-hour window is computed from the local clock at render time and passed to the
            // repository as the lower bound.
            var past24h = DateTime.Now.AddDays(-1);
            try
            {
                var allEvents = await _systemEventRepository.GetAllSystemEvents(past24h);
                // A null result from the repository is treated as zero events and an empty display
                // list rather than an error.
                var totalCount = allEvents?.Count ?? 0;
                // Only the first ten events in the order the repository returns them are rendered;
                // the total still counts all of them.
                var display = allEvents?.Take(10).ToList() ?? [];
                var badgeHtml = $"Past 24 hours &nbsp;|&nbsp; <strong style=\"color:#ffffff;\">{totalCount} events</strong>";
                sb.Append(BuildSectionHeaderStatic("System Events", badgeHtml));
                sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border:1px solid #cccccc;border-top:none;border-collapse:collapse;\">");

                // --- Header row ---
                sb.Append("<tr bgcolor=\"#e3f2fd\" style=\"background-color:#e3f2fd;\">");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\" style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;white-space:nowrap;\">Time</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Type</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Device</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Description</td>");
                sb.Append("</tr>");

                if (!display.Any())
                {
                    sb.Append("<tr><td colspan=\"4\" style=\"padding:12px 10px;color:#9e9e9e;font-size:12px;\">No events in the past 24 hours</td></tr>");
                }
                else
                {
                    int i = 0;
                    foreach (var ev in display)
                    {
                        // Rows alternate between white and light grey, starting with white at
                        // index 0.
                        var rowBg = i % 2 == 0 ? "#ffffff" : "#f9f9f9";
                        var (badge, badgeColor) = GetSystemEventStatusBadge(ev.Type);
                        var eventTime = _reportService.GetEventTime(ev);
                        var desc = _reportService.GetDescription(ev);
                        // Truncation happens before encoding so an entity such as "&amp;" is never
                        // cut in half; a 100-character description becomes its first 80 characters
                        // plus "...".
                        if (desc.Length > 80)
                            desc = desc[..80] + "...";
                        desc = E(desc);
                        var deviceType = E(ev.DeviceType ?? "");

                        sb.Append($"<tr bgcolor=\"{rowBg}\" style=\"background-color:{rowBg};\">");
                        // The event time is split over two lines, date then time, inside a
                        // non-wrapping cell.
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;white-space:nowrap;\">{eventTime:yyyy/MM/dd}<br>{eventTime:HH:mm:ss}</td>");
                        sb.Append($"<td style=\"padding:7px 10px;border-bottom:1px solid #eeeeee;\"><span style=\"background-color:{badgeColor};color:#ffffff;font-size:11px;font-weight:bold;padding:2px 7px;\">{badge}</span></td>");
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{deviceType}</td>");
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#757575;border-bottom:1px solid #eeeeee;\">{desc}</td>");
                        sb.Append("</tr>");
                        i++;
                    }
                }

                // Display never holds more than ten entries, so for 25 events this prints "Showing
                // 10 of 25 events"; with none it prints "Showing 0 of 0".
                var shown = Math.Min(display.Count, 10);
                sb.Append($"<tr bgcolor=\"#f5f5f5\"><td colspan=\"4\" style=\"padding:7px 10px;text-align:center;font-size:11px;color:#757575;\">Showing {shown} of {totalCount} events &mdash; view full report in VSS Health Monitoring dashboard</td></tr>");
                sb.Append("</table>");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: System Events data unavailable");
                // The fallback header shows only the window label because no count is known when
                // the query fails.
                sb.Append(BuildSectionHeaderStatic("System Events", "Past 24 hours"));
                sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border:1px solid #cccccc;border-top:none;\">");
                sb.Append("<tr><td style=\"padding:12px 10px;font-size:12px;color:#9e9e9e;\">Data unavailable</td></tr>");
                sb.Append("</table>");
            }

            sb.Append("</td></tr>");
            return sb.ToString();
        }

        /// <summary>
        /// Lists only interfaces that are up and not loopback, one row per interface, with download
        /// and upload rates, usage percentage and link speed.
        /// </summary>
        private async Task<string> BuildNetworkSectionAsync()
        {
            var sb = new StringBuilder();
            sb.Append("<tr><td style=\"padding:14px 20px 0;\">");
            sb.Append(BuildSectionHeaderStatic("Network Usage"));

            try
            {
                var allNetworks = await _performanceService.GetLocalNetworkStatuses();
                // Interfaces that are down or are loopback are removed before rendering, so an
                // idle machine can end up with the "No active network interfaces" row.
                var networks = allNetworks
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                && n.InterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .ToList();

                sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border:1px solid #cccccc;border-top:none;border-collapse:collapse;\">");

                // --- Header row ---
                sb.Append("<tr bgcolor=\"#e3f2fd\" style=\"background-color:#e3f2fd;\">");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Type</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Interface Name</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Download</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Upload</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Usage %</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Link Speed</td>");
                sb.Append("</tr>");

                if (!networks.Any())
                {
                    sb.Append("<tr><td colspan=\"6\" style=\"padding:12px 10px;color:#9e9e9e;font-size:12px;\">No active network interfaces</td></tr>");
                }
                else
                {
                    int i = 0;
                    foreach (var net in networks)
                    {
                        var rowBg = i % 2 == 0 ? "#ffffff" : "#f9f9f9";
                        var usageColor = GetUsageColorStatic(net.NetworkUsagePercent);
                        // A zero or negative link speed is shown as a dash instead of being
                        // formatted.
                        var speed = net.Speed > 0 ? FormatBitsPerSec(net.Speed) : "—";
                        var ifType = FormatInterfaceType(net.InterfaceType);

                        sb.Append($"<tr bgcolor=\"{rowBg}\" style=\"background-color:{rowBg};\">");
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{ifType}</td>");
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{E(net.Name)}</td>");
                        // The received and sent counters are bytes per second, converted to bits
                        // for display.
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{FormatBitsFromBytesPerSec(net.BytesReceivedPersec)}</td>");
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{FormatBitsFromBytesPerSec(net.BytesSentPersec)}</td>");
                        // F0 rounds to a whole percent, so 12.6 shows as "13%", while the color is
                        // chosen from the unrounded value.
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;font-weight:bold;color:{usageColor};border-bottom:1px solid #eeeeee;\">{net.NetworkUsagePercent:F0}%</td>");
                        sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{speed}</td>");
                        sb.Append("</tr>");
                        i++;
                    }
                }
                sb.Append("</table>");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: could not retrieve network data");
                sb.Append("<p style=\"color:#9e9e9e;font-size:12px;\">Data unavailable</p>");
            }

            sb.Append("</td></tr>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders storage grouped by the entries the VSS service returns: a shaded group row, then
        /// one row per volume with usage, free and total space, and the group's recorded and
        /// remaining days.
        /// </summary>
        private async Task<string> BuildStorageSectionAsync()
        {
            var sb = new StringBuilder();
            sb.Append("<tr><td style=\"padding:14px 20px 0;\">");
            sb.Append(BuildSectionHeaderStatic("Storage Usage"));

            try
            {
                // The server identifier and the true flag are passed exactly as in the device-tree
                // query of the overview section.
                var hddInfos = await _vssService.GetLocalServerHDDInfos(_config.server, true);

                sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border:1px solid #cccccc;border-top:none;border-collapse:collapse;\">");

                // --- Header row ---
                sb.Append("<tr bgcolor=\"#e3f2fd\" style=\"background-color:#e3f2fd;\">");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Volume Path</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Type</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Used %</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Free / Total</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Recorded</td>");
                sb.Append("<td style=\"padding:7px 10px;font-size:10px;font-weight:bold;color:#1565C0;text-transform:uppercase;border-bottom:1px solid #bbdefb;\">Remaining</td>");
                sb.Append("</tr>");

                if (!hddInfos.Any())
                {
                    sb.Append("<tr><td colspan=\"6\" style=\"padding:12px 10px;color:#9e9e9e;font-size:12px;\">No storage data available</td></tr>");
                }
                else
                {
                    // The stripe counter is declared outside both loops, so shading continues
                    // across groups instead of restarting at white after each group row.
                    int i = 0;
                    foreach (var hdd in hddInfos)
                    {
                        // Group row
                        sb.Append("<tr bgcolor=\"#dce8f8\" style=\"background-color:#dce8f8;\">");
                        sb.Append($"<td colspan=\"6\" style=\"padding:5px 10px;font-size:11px;font-weight:bold;color:#1565C0;border-bottom:1px solid #cccccc;\">{E(hdd.groupName)}</td>");
                        sb.Append("</tr>");

                        // A group with a null volume list still gets its group row but no volume
                        // rows.
                        if (hdd.volumeList != null)
                        {
                            foreach (var vol in hdd.volumeList)
                            {
                                var rowBg = i % 2 == 0 ? "#ffffff" : "#f9f9f9";
                                var usedColor = GetUsageColorStatic(vol.usedPercentage);
                                var volType = vol.isNAS ? "Network Storage" : "Local Storage";
                                // Remaining days belong to the group, so every volume row in a
                                // group repeats the same recorded and remaining values; 7 days or
                                // fewer shows red, 8 or more shows green.
                                var remColor = hdd.remainingDays <= 7 ? "#c62828" : "#2e7d32";

                                sb.Append($"<tr bgcolor=\"{rowBg}\" style=\"background-color:{rowBg};\">");
                                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{E(vol.recordingPath)}</td>");
                                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{volType}</td>");
                                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;font-weight:bold;color:{usedColor};border-bottom:1px solid #eeeeee;\">{vol.usedPercentage:F1}%</td>");
                                // Free and total space are printed exactly as the service formats
                                // them, with no unit conversion here.
                                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{vol.remainingSpace} / {vol.totalSpace}</td>");
                                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;color:#212121;border-bottom:1px solid #eeeeee;\">{hdd.recordedDays}</td>");
                                sb.Append($"<td style=\"padding:7px 10px;font-size:12px;font-weight:bold;color:{remColor};border-bottom:1px solid #eeeeee;\">{hdd.remainingDays}</td>");
                                sb.Append("</tr>");
                                i++;
                            }
                        }
                    }
                }
                sb.Append("</table>");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DailyReport: could not retrieve storage data");
                sb.Append("<p style=\"color:#9e9e9e;font-size:12px;\">Data unavailable</p>");
            }

            sb.Append("</td></tr>");
            return sb.ToString();
        }

        // ===============================================================
        // Stateless private helpers
        // ===============================================================

        /// <summary>HTML-encodes a string to prevent injection from device/event data.</summary>
        private static string E(string? s) => HttpUtility.HtmlEncode(s ?? string.Empty);

        /// <summary>
        /// Produces a complete section row with the normal header bar and one message cell, so it
        /// can replace any failed section without unbalancing the tables opened by the header.
        /// </summary>
        private static string BuildFallbackSection(string sectionTitle, string errorMessage)
        {
            var sb = new StringBuilder();
            sb.Append("<tr><td style=\"padding:14px 20px 0;\">");
            sb.Append(BuildSectionHeaderStatic(sectionTitle));
            sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border:1px solid #cccccc;border-top:none;\">");
            sb.Append($"<tr><td style=\"padding:12px 10px;font-size:12px;color:#9e9e9e;\">Section unavailable: {HttpUtility.HtmlEncode(errorMessage)}</td></tr>");
            sb.Append("</table>");
            sb.Append("</td></tr>");
            return sb.ToString();
        }

        /// <summary>
        /// Matching is case-sensitive and ordered: "OFFLINE" is tested before "ONLINE", and both
        /// before the error words, so a type containing both "ONLINE" and "FAILED" is badged
        /// ONLINE. Null, empty or unmatched types such as "device_offline" in lower case become
        /// INFO.
        /// </summary>
        private static (string badge, string color) GetSystemEventStatusBadge(string? eventType)
        {
            if (string.IsNullOrEmpty(eventType))
                return ("INFO", "#1565C0");
            if (eventType.Contains("OFFLINE"))
                return ("OFFLINE", "#c62828");
            if (eventType.Contains("ONLINE"))
                return ("ONLINE", "#2e7d32");
            if (eventType.Contains("ERROR") || eventType.Contains("FAILED"))
                return ("ALERT", "#e65100");
            return ("INFO", "#1565C0");
        }

        /// <summary>
        /// Measures from the local clock to the last boot time: 1 day 3 hours 5 minutes gives "1d
        /// 3h 5m", 90 minutes gives "1h 30m", and 45 minutes gives "45m".
        /// </summary>
        private static string FormatUptime(DateTime lastBootUpTime)
        {
            var span = DateTime.Now - lastBootUpTime;
            if (span.TotalDays >= 1)
                return $"{(int)span.TotalDays}d {span.Hours}h {span.Minutes}m";
            if (span.TotalHours >= 1)
                return $"{(int)span.TotalHours}h {span.Minutes}m";
            // Casting truncates, so 59.9 minutes shows as "59m"; a boot time later than now
            // produces a negative number of minutes.
            return $"{(int)span.TotalMinutes}m";
        }

        /// <summary>
        /// The input is in kilobytes, so 3,145,728 kB gives "3.0 GB"; binary 1024-based units are
        /// used here while the network formatters use decimal thresholds.
        /// </summary>
        private static string FormatKB(ulong kiloBytes)
        {
            // kB → GB  (1 GB = 1024 * 1024 kB = 1,048,576 kB)
            double gb = kiloBytes / 1_048_576.0;
            return $"{gb:F1} GB";
        }

        // bytesPerSec * 8 = bits/sec
        private static string FormatBitsFromBytesPerSec(ulong bytesPerSec)
        {
            // Multiplying by 8.0 converts to double before scaling, so a large ulong cannot
            // overflow; 150,000 bytes per second becomes 1,200,000 bits and prints "1.20 Mbps".
            double bits = bytesPerSec * 8.0;
            if (bits >= 1_000_000_000) return $"{bits / 1_000_000_000:F2} Gbps";
            if (bits >= 1_000_000) return $"{bits / 1_000_000:F2} Mbps";
            if (bits >= 1_000) return $"{bits / 1_000:F2} Kbps";
            // Below 1000 bits per second the value is printed as a whole number, so 100 bytes per
            // second shows "800 bps".
            return $"{bits:F0} bps";
        }

        // bits/sec directly
        private static string FormatBitsPerSec(long bitsPerSec)
        {
            // Dividing by a double literal keeps the fraction, so 1,000,000,000 prints "1.00 Gbps"
            // and 100,000,000 prints "100.00 Mbps"; values below 1000 are printed as integers.
            if (bitsPerSec >= 1_000_000_000) return $"{bitsPerSec / 1_000_000_000.0:F2} Gbps";
            if (bitsPerSec >= 1_000_000) return $"{bitsPerSec / 1_000_000.0:F2} Mbps";
            if (bitsPerSec >= 1_000) return $"{bitsPerSec / 1_000.0:F2} Kbps";
            return $"{bitsPerSec} bps";
        }

        /// <summary>
        /// The four Ethernet variants collapse into one label; any type not listed falls back to
        /// its enum name. Loopback is filtered out before this is called, so it is not mapped here.
        /// </summary>
        private static string FormatInterfaceType(NetworkInterfaceType type) => type switch
        {
            NetworkInterfaceType.Ethernet => "Ethernet",
            NetworkInterfaceType.FastEthernetT => "Ethernet",
            NetworkInterfaceType.FastEthernetFx => "Ethernet",
            NetworkInterfaceType.GigabitEthernet => "Ethernet",
            NetworkInterfaceType.Wireless80211 => "Wi-Fi",
            NetworkInterfaceType.Tunnel => "Tunnel",
            NetworkInterfaceType.Ppp => "PPP",
            _ => type.ToString()
        };
    }
}
