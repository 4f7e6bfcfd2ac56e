/*
 * Drives the report page at /Report/Explore. The user edits reportExploreFilter, and SearchReport
 * checks it and copies the fields each report type needs into submitFilter. GenerateReport then
 * picks the table to show and loads histories from ReportService into one of three lists.
 * ExportReport writes the loaded list for the submitted type to a report file and shows its path
 * in a MudBlazor message box. When SMTP servers and a notify sender and recipient exist, it also
 * offers SendMailWithReport, which fills an HTML template from submitFilter and mails the file.
 * GenerateReport is subscribed to UIService.AsyncReportRefreshRequested on first render and
 * unsubscribed in DisposeAsync.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Server.Components.Report.Table;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Services;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Components.Report
{
    [Route("/Report/Explore")]
    public partial class ExploreHistory : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Starts true and is cleared once the first render has set up the filters and the refresh
        /// subscription; InvokeRender sets it back to true.
        /// </summary>
        public bool FirstRender { get; set; } = true;
        [Inject]
        private ILogger<ExploreHistory> _logger { get; set; }
        [Inject]
        private IJSRuntime JS { get; set; }
        [Inject]
        private IUIService UIService { get; set; }
        [Inject]
        private IReportService ReportService { get; set; }
        [Inject]
        private IVSSService VSSService { get; set; }
        [Inject]
        private IConfigManager configManager { get; set; }
        [Inject]
        private ISettingRepository settingRepository { get; set; }

        public Adornment _adornment = Adornment.Start;
        /// <summary>
        /// The filter the user is editing. It is created in OnAfterRenderAsync, so it is still null
        /// while the first render runs.
        /// </summary>
        public ReportExploreFilter reportExploreFilter { get; set; }
        /// <summary>
        /// The last accepted search. GenerateReport switches on its dataType, and ExportReport and
        /// SendMailWithReport read it, so exports and mails describe the last search rather than
        /// any unsubmitted edits in reportExploreFilter.
        /// </summary>
        public ReportExploreFilter submitFilter { get; set; }
        /// <summary>
        /// Breadcrumb trail; the Report entry points at this page's own route and is disabled.
        /// </summary>
        private List<BreadcrumbItem> _items = new List<BreadcrumbItem>
    {
        new BreadcrumbItem("Overview", href: "/"),
        new BreadcrumbItem("Report", href: "/Report/Explore", disabled: true),
    };
        /// <summary>
        /// SearchReport sets _loading, and both SearchReport and GenerateReport clear it;
        /// _exportLoading is used only by ExportReport.
        /// </summary>
        public bool _loading { get; set; }
        public bool _exportLoading { get; set; }
        /// <summary>
        /// Candidate tables, one per kind of history; GenerateReport copies one of them into the
        /// matching target field. Server and Device are separate fields of the same table type, and
        /// so are CPU and S.M.A.R.T.
        /// </summary>
        public DeviceHistoryReportTable deviceReportTable { get; set; }
        public DeviceHistoryReportTable serverReportTable { get; set; }
        public NVRHistoryReportTable nVRHistoryReportTable { get; set; }
        public SystemInfoHistoryReportTable cpuInfoHistoryTable { get; set; }
        public SystemInfoHistoryReportTable smartHistoryTable { get; set; }
        public PoESwitchHistoryReportTable poESwitchReportTable { get; set; }

        /// <summary>
        /// Results of the latest GenerateReport. Server, Device and NVR queries all write
        /// deviceHistories, so a later query of any of those kinds replaces earlier rows;
        /// ExportReport reads whichever list matches submitFilter.dataType.
        /// </summary>
        public List<DeviceHistory> deviceHistories { get; set; } = new List<DeviceHistory>();
        public List<PoEInfoHistory> poEInfoHistories { get; set; } = new List<PoEInfoHistory>();
        public List<SystemInfoHistory> systemInfoHistories { get; set; } = new List<SystemInfoHistory>();

        /// <summary>
        /// The table currently chosen for each kind, or null when none is chosen. SearchReport
        /// nulls one when the submitted kind changes and calls GenerateReport directly only when a
        /// matching target is already set; GenerateReport assigns them.
        /// </summary>
        public DeviceHistoryReportTable targetDeviceReportTable { get; set; }
        public SystemInfoHistoryReportTable targetSystemInfoTable { get; set; }
        public PoESwitchHistoryReportTable targetPoEReportTable { get; set; }
        public NVRHistoryReportTable targetNVRReportTable { get; set; }


        /// <summary>
        /// Only defers to the base; filter setup happens in OnAfterRenderAsync instead.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Runs once. It initializes the filters, subscribes GenerateReport to
                // AsyncReportRefreshRequested (released in DisposeAsync), then asks for a second
                // render now that the filters exist. Subscribing on later renders as well would
                // add the handler again, and GenerateReport would run several times per event.
                if (firstRender)
                {
                    initReportExploreFilter();

                    UIService.AsyncReportRefreshRequested += GenerateReport;
                    FirstRender = false;
                    // InvokeAsync runs StateHasChanged on the component's renderer dispatcher; the
                    // same pattern follows the awaits in SearchReport and GenerateReport.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }


            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"ExploreHistory OnAfterRenderAsync Exception :{ex.Message}");
            }
        }

        /// <summary>
        /// Both filters start with dataType None, so SearchReport refuses to search until a report
        /// type is picked. Only the editing filter gets a relative ThirtyMinute time filter;
        /// submitFilter keeps an empty ExploreTimeFilter until a search copies start and end times
        /// into it.
        /// </summary>
        void initReportExploreFilter()
        {
            reportExploreFilter = new ReportExploreFilter()
            {
                dataType = ReportDataType.None,
                timeFilter = new ExploreTimeFilter()
            };
            reportExploreFilter.timeFilter.RelativeValue = ReportTimeRelativeUnitType.ThirtyMinute;
            reportExploreFilter.timeFilter.TimeFilterType = ReportTimeFilterType.Relative;


            submitFilter = new ReportExploreFilter
            {
                dataType = ReportDataType.None,
                timeFilter = new ExploreTimeFilter()
            };
        }


        /// <summary>
        /// Checks the edited filter for its report type, copies the fields that type needs into
        /// submitFilter, and re-renders. It calls GenerateReport itself only when a target table of
        /// that kind is already set; otherwise it only updates submitFilter, and GenerateReport
        /// runs when AsyncReportRefreshRequested fires. A missing selection shows a message box and
        /// stops the spinner. Exceptions are logged and not rethrown.
        /// </summary>
        private async Task SearchReport()
        {
            try
            {
                // Render at once so the loading state shows before any awaited work.
                _loading = true;
                StateHasChanged();
                switch (reportExploreFilter.dataType)
                {
                    case ReportDataType.System:
                        {
                            // Switching between CPU and S.M.A.R.T. drops the current target, so
                            // the direct GenerateReport call below is skipped for this search.
                            if (submitFilter.systemInfoType != reportExploreFilter.systemInfoType)
                            {
                                targetSystemInfoTable = null;
                            }
                            submitFilter.dataType = reportExploreFilter.dataType;
                            submitFilter.timeFilter.StartTime = reportExploreFilter.timeFilter.StartTime;
                            submitFilter.timeFilter.EndTime = reportExploreFilter.timeFilter.EndTime;
                            submitFilter.systemInfoType = reportExploreFilter.systemInfoType;

                            // With a target already set, GenerateReport is called directly after a
                            // short pause, so the table on screen is refreshed with the new
                            // filter.
                            if (targetSystemInfoTable != null)
                            {
                                _logger.LogInformation("Clear Table and GenerateReport");
                                await Task.Delay(100); //等待清除table
                                await GenerateReport();

                            }
                            await InvokeAsync(() =>
                            {
                                StateHasChanged();
                            });

                            break;
                        }

                    case ReportDataType.Server:
                        {
                            // A Server search needs one chosen device. The submitted type becomes
                            // NVR when that device has hasNVRHealthAPI and Server otherwise, which
                            // decides whether GenerateReport uses the NVR table or the server
                            // table.
                            if (reportExploreFilter.device != null)
                            {
                                // Example: after an NVR search, choosing Server gives NVR !=
                                // Server, and NVR is not Server, so targetDeviceReportTable is
                                // cleared while targetNVRReportTable is kept. After a Server
                                // search, the types are equal and nothing is cleared.
                                if (submitFilter.dataType != reportExploreFilter.dataType)
                                {
                                    if (submitFilter.dataType == ReportDataType.Server)
                                    {
                                        targetNVRReportTable = null;
                                    }
                                    else
                                    {
                                        targetDeviceReportTable = null;
                                    }
                                }
                                submitFilter.dataType = reportExploreFilter.device.hasNVRHealthAPI ? ReportDataType.NVR : ReportDataType.Server;
                                submitFilter.timeFilter.StartTime = reportExploreFilter.timeFilter.StartTime;
                                submitFilter.timeFilter.EndTime = reportExploreFilter.timeFilter.EndTime;
                                submitFilter.device = reportExploreFilter.device;

                                // Refreshes directly if either a device table or an NVR table is
                                // already chosen, because the device may belong to either kind.
                                if (targetDeviceReportTable != null || targetNVRReportTable != null)
                                {
                                    _logger.LogInformation("Clear Table and GenerateReport");
                                    await Task.Delay(100); //等待清除table
                                    await GenerateReport();

                                }
                                await InvokeAsync(() =>
                                {
                                    StateHasChanged();
                                });
                            }
                            else
                            {
                                // No device chosen: tell the user and stop the spinner without
                                // touching submitFilter.
                                await DialogService.ShowMessageBox("Search Report", "Please select a device to search for the report", yesText: "OK", options: null);
                                _loading = false;
                                StateHasChanged();
                            }
                            break;
                        }
                    case ReportDataType.Device:
                        {
                            // A Device report needs at least one entry in selectedDevices. This
                            // branch copies the single device field, and GenerateReport later
                            // copies selectedDevices itself into submitFilter.
                            if (reportExploreFilter.selectedDevices.Any())
                            {
                                if (submitFilter.dataType != reportExploreFilter.dataType)
                                {

                                    // Changing into Device from any other submitted type drops the
                                    // device table target, so this search does not refresh
                                    // directly.
                                    targetDeviceReportTable = null;
                                }
                                submitFilter.dataType = reportExploreFilter.dataType;
                                submitFilter.timeFilter.StartTime = reportExploreFilter.timeFilter.StartTime;
                                submitFilter.timeFilter.EndTime = reportExploreFilter.timeFilter.EndTime;
                                submitFilter.device = reportExploreFilter.device;

                                if (targetDeviceReportTable != null)
                                {
                                    _logger.LogInformation("Clear Table and GenerateReport");
                                    await Task.Delay(100); //等待清除table
                                    await GenerateReport();

                                }
                                await InvokeAsync(() =>
                                {
                                    StateHasChanged();
                                });
                            }
                            else
                            {

                                await DialogService.ShowMessageBox("Search Report", "Please select a device to search for the report", yesText: "OK", options: null);
                                _loading = false;
                                StateHasChanged();
                            }
                            break;
                        }
                    case ReportDataType.PoESwitch:
                        {
                            // A PoE search needs a switch. No target is cleared here, so any
                            // existing PoE target leads to a direct refresh.
                            if (reportExploreFilter.switchDevice != null)
                            {
                                submitFilter.dataType = reportExploreFilter.dataType;
                                submitFilter.timeFilter.StartTime = reportExploreFilter.timeFilter.StartTime;
                                submitFilter.timeFilter.EndTime = reportExploreFilter.timeFilter.EndTime;
                                submitFilter.switchDevice = reportExploreFilter.switchDevice;

                                if (targetPoEReportTable != null)
                                {
                                    _logger.LogInformation("Clear Table and GenerateReport");
                                    await Task.Delay(100); //等待清除table
                                    await GenerateReport();

                                }
                                await InvokeAsync(() =>
                                {
                                    StateHasChanged();
                                });
                            }
                            else
                            {
                                await DialogService.ShowMessageBox("Search Report", "Please select a PoE Switch to search for the report", yesText: "OK", options: null);
                                _loading = false;
                                StateHasChanged();
                            }
                            break;
                        }
                    // None is the type set by initReportExploreFilter, so a search made before
                    // choosing a type ends here.
                    case ReportDataType.None:
                        {
                            await DialogService.ShowMessageBox("Search Report", "Please select a Report Type to search for the report", yesText: "OK", options: null);
                            _loading = false;
                            StateHasChanged();
                            break;
                        }
                }

                // Final reset for paths that leave the switch normally, including those that
                // already reset.
                _loading = false;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"ExploreHistory SearchReport Exception :{ex.Message}");
            }
        }

        /// <summary>
        /// Loads histories for submitFilter.dataType. It first points the matching target field at
        /// one of the candidate tables, then awaits the ReportService query, passing
        /// reportExploreFilter. It then copies the selected devices and start and end times from
        /// reportExploreFilter into submitFilter, clears _loading and re-renders. It is also the
        /// AsyncReportRefreshRequested handler.
        /// </summary>
        private async Task GenerateReport()
        {
            try
            {
                switch (submitFilter.dataType)
                {
                    case ReportDataType.System:
                        {
                            // Example: systemInfoType CPU selects cpuInfoHistoryTable; any other
                            // value selects smartHistoryTable.
                            targetSystemInfoTable = submitFilter.systemInfoType == SystemInfoType.CPU ? cpuInfoHistoryTable : smartHistoryTable;

                            systemInfoHistories = await ReportService.QuerySystemInfoHistories(this.reportExploreFilter);
                            break;
                        }
                    case ReportDataType.Server:
                    // Server and Device share the query and the deviceHistories list and differ
                    // only in which table becomes the target.
                    case ReportDataType.Device:
                        {
                            targetDeviceReportTable = submitFilter.dataType == ReportDataType.Server ? serverReportTable : deviceReportTable;
                            deviceHistories = await ReportService.QueryDeviceHistories(this.reportExploreFilter);
                            break;
                        }
                    case ReportDataType.PoESwitch:
                        {
                            targetPoEReportTable = poESwitchReportTable;
                            poEInfoHistories = await ReportService.QueryPoESwitchHistories(this.reportExploreFilter);
                            break;
                        }
                    // NVR is set only by SearchReport's Server branch. It queries the same device
                    // histories but shows them in the NVR table.
                    case ReportDataType.NVR:
                        {
                            targetNVRReportTable = nVRHistoryReportTable;
                            deviceHistories = await ReportService.QueryDeviceHistories(this.reportExploreFilter);
                            break;
                        }
                    case ReportDataType.None:
                        { break; }
                }

                // Brings the device list and times in submitFilter into line with
                // reportExploreFilter; SendMailWithReport later prints these times in the mail.
                submitFilter.selectedDevices = reportExploreFilter.selectedDevices;
                submitFilter.timeFilter.StartTime = reportExploreFilter.timeFilter.StartTime;
                submitFilter.timeFilter.EndTime = reportExploreFilter.timeFilter.EndTime;

                _loading = false;
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ExploreHistory GenerateReport Exception :" + ex.Message);
            }
        }

        [Inject] private NavigationManager _navigationManager { get; set; }
        /// <summary>
        /// Shows every message box on this page.
        /// </summary>
        [Inject] private IDialogService DialogService { get; set; }
        string state = "Message box hasn't been opened yet";

        /// <summary>
        /// Used by every message box in ExportReport: a medium maximum width, stretched to full
        /// width.
        /// </summary>
        private readonly DialogOptions _exportDialogOptions =
    new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true };

        /// <summary>
        /// Exports the data loaded by the last GenerateReport. A branch is chosen by
        /// submitFilter.dataType and a non-empty matching list: System uses systemInfoHistories,
        /// PoESwitch uses poEInfoHistories, and any other type uses deviceHistories. A non-empty
        /// path from ReportService counts as success. The SMTP servers and notify setting are then
        /// fetched, and the mail offer appears only with at least one server and both sender and
        /// recipient set. Otherwise it shows the no-data message.
        /// </summary>
        private async Task ExportReport()
        {
            try
            {
                _exportLoading = true;
                 StateHasChanged();
                // Example: after a Server or NVR search that returned rows, dataType is neither
                // System nor PoESwitch, so this branch exports deviceHistories tagged with that
                // type.
                if (submitFilter.dataType != ReportDataType.System && submitFilter.dataType != ReportDataType.PoESwitch && deviceHistories.Any())
                {
                    string reportPath = await ReportService.GenerateDeviceReport(deviceHistories, this.submitFilter.dataType);
                    if (!string.IsNullOrEmpty(reportPath))
                    {
                        var smtpServer = await VSSService.GetSMTPServers(configManager.server);
                        var notifySettings = await settingRepository.GetNotifySetting();
                        if (smtpServer.Any() && !string.IsNullOrEmpty(notifySettings.Sender) && !string.IsNullOrEmpty(notifySettings.Recipient))
                        {
                            // Only a true result sends mail; answering No or closing the box does
                            // not.
                            bool? result = await DialogService.ShowMessageBox(
                                "Export Report",
                                (MarkupString)($"<p>The report has been successfully created and saved to the following location:<br />{reportPath}<br /><br />" +
                                $"<p>Would you like to receive reports through the SMTP server?</p>"),
                                yesText: "Yes",
                                cancelText: "No",
                                options: _exportDialogOptions);



                            StateHasChanged();

                            if (result == true)
                            {
                                await SendMailWithReport(reportPath);
                            }
                        }
                        else
                        {
                            bool ? result = await DialogService.ShowMessageBox(
                                  "Export Report",
                                   (MarkupString)$"Report successfully generated at:<br />{reportPath}",
                                  yesText: "OK!", options: _exportDialogOptions);
                            StateHasChanged();
                        }
                    }
                    else
                    {
                        await DialogService.ShowMessageBox(
                               "Export Report",
                                "Report failed!",
                               yesText: "OK!", options: _exportDialogOptions
                               );
                    }
                }
                else if (submitFilter.dataType == ReportDataType.System && systemInfoHistories.Any())
                {
                    // System export also passes systemInfoType, so the report matches the CPU or
                    // S.M.A.R.T. data that was loaded.
                    string reportPath = await ReportService.GenerateSystemInfoReport(systemInfoHistories, this.submitFilter.systemInfoType);
                    if (!string.IsNullOrEmpty(reportPath))
                    {
                        var smtpServer = await VSSService.GetSMTPServers(configManager.server);
                        var notifySettings = await settingRepository.GetNotifySetting();
                        if (smtpServer.Any() && !string.IsNullOrEmpty(notifySettings.Sender) && !string.IsNullOrEmpty(notifySettings.Recipient))
                        {
                            bool? result = await DialogService.ShowMessageBox(
                                "Export Report",
                                (MarkupString)($"<p>The report has been successfully created and saved to the following location:<br />{reportPath}<br /><br />" +
                                $"<p>Would you like to receive reports through the SMTP server?</p>"),
                                yesText: "Yes",
                                cancelText: "No",
                                options: _exportDialogOptions
                                );



                            StateHasChanged();

                            if (result == true)
                            {
                                await SendMailWithReport(reportPath);
                            }
                        }
                        else
                        {
                            bool? result = await DialogService.ShowMessageBox(
                                  "Export Report",
                                   (MarkupString)$"Report successfully generated at:<br />{reportPath}",
                                  yesText: "OK!", options: _exportDialogOptions
                                 );
                            StateHasChanged();
                        }
                    }
                    else
                    {
                        await DialogService.ShowMessageBox(
                               "Export Report",
                                "Report failed!",
                               yesText: "OK!", options: _exportDialogOptions
                               );
                    }
                }
                else if (submitFilter.dataType == ReportDataType.PoESwitch && poEInfoHistories.Any())
                {
                    // PoE export needs only the histories; the remaining steps match the other two
                    // branches.
                    string reportPath = await ReportService.GeneratePoESwitchReport(poEInfoHistories);
                    if (!string.IsNullOrEmpty(reportPath))
                    {
                        var smtpServer = await VSSService.GetSMTPServers(configManager.server);
                        var notifySettings = await settingRepository.GetNotifySetting();
                        if (smtpServer.Any() && !string.IsNullOrEmpty(notifySettings.Sender) && !string.IsNullOrEmpty(notifySettings.Recipient))
                        {
                            bool? result = await DialogService.ShowMessageBox(
                                "Export Report",
                               (MarkupString)($"<p>The report has been successfully created and saved to the following location:<br />{reportPath}<br /><br />" +
                                $"<p>Would you like to receive reports through the SMTP server?</p>"),
                                yesText: "Yes",
                                cancelText: "No",
                                options: _exportDialogOptions
                                );



                            StateHasChanged();


                            if (result == true)
                            {
                                await SendMailWithReport(reportPath);
                            }
                        }
                        else
                        {

                            bool? result = await DialogService.ShowMessageBox(
                                  "Export Report",
                                   (MarkupString)$"Report successfully generated at:<br />{reportPath}",
                                  yesText: "OK!", options: _exportDialogOptions);
                            StateHasChanged();
                        }
                    }
                    else
                    {
                        await DialogService.ShowMessageBox(
                               "Export Report",
                                "Report failed!",
                               yesText: "OK!", options: _exportDialogOptions);
                    }
                }
                else
                {
                    await DialogService.ShowMessageBox(
                           "Export Report",
                            "No data available to generate the report",
                           yesText: "OK", options: _exportDialogOptions);
                }

                _exportLoading = false;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ExploreHistory ExportReport Exception :" + ex.Message);
            }
        }

        /// <summary>
        /// Streams a report file to the browser. It opens the file read-only with shared read
        /// access, wraps it in a DotNetStreamReference, and calls the JavaScript function
        /// downloadFileFromStream with the file name taken from the path. The reference is disposed
        /// in finally whether or not the interop call succeeds, and errors from opening the file
        /// reach the caller.
        /// </summary>
        public async Task DownloadFileFromPath(string reportPath)
        {

            var fileStream = new FileStream(reportPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var streamRef = new DotNetStreamReference(fileStream);

            try
            {
                string fileName = Path.GetFileName(reportPath);
                await JS.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);

            }
            finally
            {
                streamRef?.Dispose();
            }

        }

        /// <summary>
        /// Mails the report file to the notify recipient. It re-reads the SMTP servers and does
        /// nothing when there are none. It then fills the template's {REPORTTYPE}, {STARTTIME} and
        /// {ENDTIME} placeholders from submitFilter, builds a subject from the report kind, and
        /// hands both, with the file path, to SMTPHelper.SendMailWithAttachment. Any exception,
        /// including reading an unset start or end time through .Value, is logged and not rethrown.
        /// </summary>
        public async Task SendMailWithReport(string reportPath)
        {
            try
            {
                var smtpServer = await VSSService.GetSMTPServers(configManager.server);
                if (smtpServer.Any())
                {
                    string reportType = "";
                    string mailContent = @"
<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <style>
        body {
            font-family: Arial, sans-serif;
            line-height: 1.6;
        }
        .container {
            padding: 20px;
        }
        .header {
            background-color: #f4f4f4;
            padding: 10px;
            text-align: center;
            font-size: 24px;
            font-weight: bold;
        }
        .content {
            margin: 20px 0;
        }
        .footer {
            margin-top: 20px;
            font-size: 14px;
            color: #555;
        }
        .signature {
            margin-top: 20px;
        }
        .signature p {
            margin: 0;
        }
    </style>
</head>
<body>
    <div class=""container"">
        <div class=""header"">
            Health Monitoring Report
        </div>
        <div class=""content"">
            <p>Dear User,</p>
            <p>Please find attached the report.</p>
            <p><strong>Summary:</strong></p>
            <ul>
                <li>Type:
                    <ul>
                        <li>{REPORTTYPE}</li>
                    </ul>
                </li>
                <li>Time Range:
                    <ul>
                        <li>{STARTTIME} ~ {ENDTIME}</li>
                    </ul>
                </li>
               
            </ul>
        </div>
        <div class=""signature"">
            <p>Thank you for your support and cooperation!</p>
           
        </div>
        <div class=""footer"">
            <p>-----------------------<br>This is an automatically generated report email from VSS Health Monitoring.</p>
        </div>
    </div>
</body>
</html>
";
                    // Times are written as yyyy/MM/dd HH:mm:ss; .Value needs both times set, which
                    // a search copies into submitFilter.
                    mailContent = mailContent.Replace("{STARTTIME}", submitFilter.timeFilter.StartTime.Value.ToString("yyyy/MM/dd HH:mm:ss") ?? "");
                    mailContent = mailContent.Replace("{ENDTIME}", submitFilter.timeFilter.EndTime.Value.ToString("yyyy/MM/dd HH:mm:ss") ?? "");
                    // Each submitted type sets the subject suffix and the {REPORTTYPE} text. A
                    // type not listed here, such as None, leaves reportType empty and the
                    // placeholder in the body.
                    switch (submitFilter.dataType)
                    {
                        case ReportDataType.System:
                            reportType = "System Report";
                            mailContent = mailContent.Replace("{REPORTTYPE}", submitFilter.systemInfoType == SystemInfoType.CPU ? "System-CPU" : "System-S.M.A.R.T.");
                            break;
                        case ReportDataType.Server:
                            reportType = "Server Report";
                            string serverName = submitFilter.device.name;
                            // Example: a server whose name is A gives the body entry Server-A and
                            // the subject [Health Monitoring] Server Report.
                            mailContent = mailContent.Replace("{REPORTTYPE}", "Server-" + serverName);
                            break;
                        case ReportDataType.NVR:
                            reportType = "NVR Server Report";
                            string nvrName = submitFilter.device.name;
                            mailContent = mailContent.Replace("{REPORTTYPE}", "NVR Server-" + nvrName);
                            break;
                        case ReportDataType.Device:
                            reportType = "Device Report";
                            // Example: three selected devices give a count of 3, which is over 1,
                            // so the body just says Devices. With exactly one, its name follows
                            // Device-; SearchReport only lets a Device search through with at
                            // least one device.
                            if (submitFilter.selectedDevices.Count()>1)
                            {

                                mailContent = mailContent.Replace("{REPORTTYPE}", "Devices");
                            }
                            else
                            {

                                string deviceName = submitFilter.selectedDevices.FirstOrDefault().name;
                                mailContent = mailContent.Replace("{REPORTTYPE}", "Device-" + deviceName);
                            }
                            break;
                        case ReportDataType.PoESwitch:
                            reportType = "PoE Switch Report";
                            mailContent = mailContent.Replace("{REPORTTYPE}", "PoE Switch-" + submitFilter.switchDevice.Name);
                            break;
                    }
                    // The subject is the fixed prefix plus the kind chosen above, for example
                    // [Health Monitoring] PoE Switch Report.
                    string mailTitle = $"[Health Monitoring] {reportType}";


                    // Sender and recipient come from the stored notify setting, which ExportReport
                    // checked were non-empty before offering this step. The recipient is the only
                    // address in the first list, and the second list is empty.
                    var notifySetting = await settingRepository.GetNotifySetting();
                    SMTPHelper.SendMailWithAttachment(smtpServer, new List<string>() { notifySetting.Recipient }, new List<string>(), notifySetting.Sender, mailTitle, mailContent, reportPath);

                }


            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
            }

        }


        /// <summary>
        /// Removes the handler added on first render, so the UIService event no longer holds this
        /// component or calls GenerateReport after disposal. Nothing is awaited, so the method
        /// returns an already completed task.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            UIService.AsyncReportRefreshRequested -= GenerateReport;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Sets FirstRender again and re-renders. OnAfterRenderAsync checks Blazor's own
        /// firstRender argument, not this property, so no setup is repeated.
        /// </summary>
        void InvokeRender()
        {
            FirstRender = true;
            StateHasChanged();
        }
    }
}
