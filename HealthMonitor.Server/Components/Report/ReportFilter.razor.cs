/*
 * Code-behind for a Blazor report filter component that loads devices and PoE switches once after
 * the first render and builds the display text for its selection controls. Loaded devices are
 * split into servers and other devices by checking each item's nodeUID with a helper. Selection
 * state lives in the cascaded reportExploreFilter, which the component both reads and writes, so a
 * parent that supplies it sees changes to data type, selections and health type. The converter
 * fields turn enum values, single devices and device lists into the strings shown in pickers.
 */
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Server.Services;
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.Components;
using MudBlazor.Utilities;
using MudExtensions;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;
using Meltalix.Shared.Data.Models;
using HealthMonitor.LocalStorage.Models;


namespace HealthMonitor.Server.Components.Report
{
    /// <summary>
    /// 報表過濾
    /// </summary>
    public partial class ReportFilter : IAsyncDisposable
    {
        /// <summary>
        /// Supplied by an ancestor; every display method dereferences it, so it must be present
        /// before those methods run.
        /// </summary>
        [CascadingParameter]
        public ReportExploreFilter reportExploreFilter { get; set; }

        #region parameter

        /// <summary>
        /// 子内容任务界面
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        #endregion parameter

        #region Injection

        [Inject]
        ILogger<ReportFilter> _logger { get; set; }

        [Inject]
        NavigationManager _navigationManager { get; set; }

        #endregion Injection

        #region Properties

        /// <summary>
        /// Non-server devices. It starts empty and is replaced once loading finishes on first
        /// render.
        /// </summary>
        public List<VSSDevice> DeviceList { get; set; } = new List<VSSDevice>();

        /// <summary>
        /// Devices classed as servers by the nodeUID check, filled alongside DeviceList.
        /// </summary>
        public List<VSSDevice> ServerList { get; set; } = new List<VSSDevice>();
        public List<PoESwitch> poESwitches { get; set; } = new List<PoESwitch>();
        public string displayText { get; set; } = "Hi";

        /// <summary>
        /// Cleared as soon as first-render loading begins, before the service calls return.
        /// </summary>
        public bool FirstRender { get; set; } = true;
        #endregion Properties

        #region Load

        [Inject]
        public IReportService ReportService { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        /// <summary>
        /// Loading happens only when firstRender is true. Any exception is logged and swallowed, so
        /// the lists that have not been replaced yet keep their empty defaults.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    FirstRender = false;
                    // Both requests are started before any await, so they run concurrently.
                    var allDeviceListTask = ReportService.GetVSSDeviceFromLocal();
                    Task<List<PoESwitch>> poESwitchesTask = ReportService.GetPoESwitch(); 

                    await Task.WhenAll(allDeviceListTask, poESwitchesTask);

                    // The task has already completed after WhenAll, so this await only unwraps its
                    // result.
                    var allDeviceList = await allDeviceListTask;
                    DeviceList = new List<VSSDevice>();
                    ServerList = new List<VSSDevice>();
                    foreach (var item in allDeviceList)
                    {
                        // Items for which the helper returns true go to ServerList, and all others
                        // go to DeviceList.
                        if (VSSHelper.CheckModelNameIsServerByUID(item.nodeUID))
                        {
                            ServerList.Add(item);
                        }
                        else
                        {
                            DeviceList.Add(item);
                        }
                    }
                    this.poESwitches = await poESwitchesTask;
                    // Changes made after rendering are not drawn automatically, so a re-render is
                    // requested here through the component's dispatcher.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReportFilter OnAfterRenderAsync Exception :" + ex.Message);
            }
        }

        #endregion Load


        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Summary for the multi-select picker, with text depending on the data type. Example:
        /// three selected servers give "3 servers have been selected", one gives that device's
        /// name, and null or an empty list gives "".
        /// </summary>
        public string GetSelectDisplayString()
        {
            var type = reportExploreFilter.dataType;
            switch (type)
            {
                case ReportDataType.Server:

                    if (reportExploreFilter.selectedDevices == null)
                    {
                        return "";
                    }
                    // Inside this branch the count is above one, so the conditional always yields
                    // the plural wording.
                    if (reportExploreFilter.selectedDevices.Count() > 1)
                    {
                        return $"{reportExploreFilter.selectedDevices.Count()} server{((reportExploreFilter.selectedDevices.Count() > 1) ? "s have" : " has")} been selected";
                    }
                    if (reportExploreFilter.selectedDevices.Count() == 1)
                    {
                        return reportExploreFilter.selectedDevices.First().name;
                    }
                    return "";


                case ReportDataType.Device:

                    if (reportExploreFilter.selectedDevices == null)
                    {
                        return "";
                    }
                    if (reportExploreFilter.selectedDevices.Count() > 1)
                    {
                        return $"{reportExploreFilter.selectedDevices.Count()} device{((reportExploreFilter.selectedDevices.Count() > 1) ? "s have" : " has")} been selected";
                    }
                    if (reportExploreFilter.selectedDevices.Count() == 1)
                    {
                        return reportExploreFilter.selectedDevices.First().name;
                    }
                    return "";

                case ReportDataType.None:

                case ReportDataType.PoESwitch:

                case ReportDataType.System:

                default:
                    return "";
            }
        }

        /// <summary>
        /// Like GetSelectDisplayString, except that the Server type shows the single
        /// reportExploreFilter.device, or "" when it is null.
        /// </summary>
        public string GetSelectSingleDisplayString()
        {
            var type = reportExploreFilter.dataType;
            switch (type)
            {
                case ReportDataType.Server:

                    return reportExploreFilter.device == null ? "" : reportExploreFilter.device.name;


                case ReportDataType.Device:

                    if (reportExploreFilter.selectedDevices == null)
                    {
                        return "";
                    }
                    if (reportExploreFilter.selectedDevices.Count() > 1)
                    {
                        return $"{reportExploreFilter.selectedDevices.Count()} device{((reportExploreFilter.selectedDevices.Count() > 1) ? "s have" : " has")} been selected";
                    }
                    if (reportExploreFilter.selectedDevices.Count() == 1)
                    {
                        return reportExploreFilter.selectedDevices.First().name;
                    }
                    return "";
                case ReportDataType.None:

                case ReportDataType.PoESwitch:

                case ReportDataType.System:

                default:
                    return "";
            }
        }

        /// <summary>
        /// Switching type also replaces the selection with a new empty list and resets the health
        /// filter to All, so nothing selected under the previous type remains.
        /// </summary>
        public async Task OnDataTypeChanged(ReportDataType reportDataType)
        {
            this.reportExploreFilter.dataType = reportDataType;
            reportExploreFilter.selectedDevices = new List<VSSDevice>();
            reportExploreFilter.healthType = ReportDataHealthType.All;
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        #region Filter Action

        /// <summary>
        /// Maps None to an empty string and every other value to the display name given by the
        /// GetDisplayName extension.
        /// </summary>
        private Func<ReportDataType, string> converter = p =>
        {
            return p == ReportDataType.None ? "" : (p as Enum).GetDisplayName();
        };

        /// <summary>
        /// Returns null instead of throwing when no device is given.
        /// </summary>
        private Func<VSSDevice, string> deviceConverter = p => p?.name;

        /// <summary>
        /// Uses the same rules as the Device branch of GetSelectDisplayString, but reads
        /// List.Count: two items give "2 devices have been selected".
        /// </summary>
        private Func<List<VSSDevice>, string> devicesConverter = p =>
        {
            if (p == null) return "";
            if (p.Count > 1)
            {
                return $"{p.Count} device{((p.Count > 1) ? "s have" : " has")} been selected";
            }
            if (p.Count == 1)
            {
                return p.First().name;
            }
            return "";
        };

        /// <summary>
        /// Variant for plain strings, where a single entry is returned as it stands rather than
        /// through a name property.
        /// </summary>
        private Func<List<string>, string> devicesStringConverter = p =>
        {
            if (p == null) return "";
            if (p.Count > 1)
            {
                return $"{p.Count} device{((p.Count > 1) ? "s have" : " has")} been selected";
            }
            if (p.Count == 1)
            {
                return p.First();
            }
            return "";
        };
        /// <summary>
        /// Matches devicesConverter but says "server". For example, four items give "4 servers have
        /// been selected".
        /// </summary>
        private Func<List<VSSDevice>, string> serversConverter = p =>
        {
            if (p == null) return "";
            if (p.Count > 1)
            {
                return $"{p.Count} server{((p.Count > 1) ? "s have" : " has")} been selected";
            }
            if (p.Count == 1)
            {
                return p.First().name;
            }
            return "";
        };
        #endregion
    }
}
