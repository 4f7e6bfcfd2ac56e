/*
 * Shows device history records in a MudBlazor data grid, built directly in C# render-tree code
 * instead of Razor markup. The first render draws only a pulsing skeleton. Once that render has
 * finished, OnAfterRenderAsync clears FirstRender, asks the injected UI service for a report
 * refresh and re-renders, so the grid replaces the skeleton. The grid takes its rows from the
 * deviceHistories parameter and its loading state from a cascading bool. BuildColumns defines
 * every column through AddColumn, and AddStatusChip and AddBodyText supply small shared fragments.
 */
using System.Linq.Expressions;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Shared.Service;
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace HealthMonitor.Server.Components.Report.Table
{
    public class NVRHistoryReportTable : ComponentBase, IAsyncDisposable
    {
        #region Inject

        /// <summary>
        /// Passed unchanged as the grid's Items, so the grid pages over this in-memory list. The
        /// empty default keeps Items non-null when the parent supplies nothing.
        /// </summary>
        [Parameter]
        public List<DeviceHistory> deviceHistories { get; set; } = new List<DeviceHistory>();

        [Inject]
        private ILogger<NVRHistoryReportTable> _logger { get; set; }

        [Inject]
        private NavigationManager _navigationManager { get; set; }

        [Inject]
        private IUIService UIService { get; set; }

        [Parameter]
        public HealthMonitor.Server.Components.Report.Dto.ReportDataType dataType { get; set; }


        #endregion Inject

        #region Cascad

        /// <summary>
        /// Forwarded to the grid's Loading parameter, so while it is true the grid shows the
        /// "Loading......" content in place of rows.
        /// </summary>
        [CascadingParameter]
        public bool dataLoading { get; set; }

        #endregion Cascad

        #region Properties

        /// <summary>
        /// Starts true so the first BuildRenderTree pass emits only the skeleton.
        /// OnAfterRenderAsync sets it to false, and nothing here sets it back.
        /// </summary>
        public bool FirstRender { get; set; } = true;

        #endregion Properties

        #region FunctionPart

        protected override void OnInitialized()
        {
            base.OnInitialized();

        }

        /// <summary>
        /// The refresh is requested only after the component's first render has completed, and only
        /// once, because firstRender is true a single time per instance.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // Cleared before the refresh is awaited, so any re-render during the refresh
                    // already draws the grid instead of the skeleton.
                    FirstRender = false;
                    await UIService.InvokeReportRefreshAsync();

                    // Changing FirstRender alone does not re-render the component. This explicit
                    // request, dispatched through InvokeAsync, is what swaps the skeleton for the
                    // grid.
                    await InvokeAsync(() => StateHasChanged());
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. FirstRender is already false by then, so
                // the grid still renders with whatever deviceHistories holds.
                _logger.LogError(e, "NVRHistoryReportTable OnAfterRenderAsync Exception :" + e.Message);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }
        #endregion FunctionPart

        #region method

        /// <summary>
        /// Does not touch deviceHistories. It only requests a re-render, so the table shows
        /// whatever list the parent currently supplies.
        /// </summary>
        public async Task ClearTable()
        {
            try
            {
                await InvokeAsync(() => { StateHasChanged(); });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "NVRHistoryReportTable ClearTable Exception :" + e.Message);
            }
        }

        #endregion method

        #region Render

        /// <summary>
        /// Sequence numbers are fixed literals, and the two branches use separate ranges (0–3 and
        /// 4–20), so the render diff can tell the skeleton from the grid. Keep them constant per
        /// source position and don't compute them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (FirstRender)
            {
                builder.OpenComponent<MudSkeleton>(0);
                builder.AddComponentParameter(1, "Animation", Animation.Pulse);
                builder.AddComponentParameter(2, "Height", "100%");
                builder.AddComponentParameter(3, "Width", "100%");
                builder.CloseComponent();
                // Returning here ensures the skeleton and the grid never render together.
                return;
            }

            builder.OpenComponent<MudDataGrid<DeviceHistory>>(4);
            builder.AddComponentParameter(5, "Items", deviceHistories);
            builder.AddComponentParameter(6, "Dense", true);
            builder.AddComponentParameter(7, "Hover", true);
            builder.AddComponentParameter(8, "LoadingProgressColor", Color.Info);
            builder.AddComponentParameter(9, "Elevation", 3);
            builder.AddComponentParameter(10, "Loading", dataLoading);
            builder.AddComponentParameter(11, "Striped", true);
            builder.AddComponentParameter(12, "Bordered", true);
            builder.AddComponentParameter(13, "FixedHeader", true);
            builder.AddComponentParameter(14, "HorizontalScrollbar", true);
            builder.AddComponentParameter(15, "Class", "history-table");
            builder.AddComponentParameter(16, "HeaderClass", "datagrid-header");
            // Nested fragments get their own builder, so their sequence numbers restart at 0
            // without clashing with the outer ones.
            builder.AddComponentParameter(17, "LoadingContent", (RenderFragment)(b => AddBodyText(b, "Loading......")));
            builder.AddComponentParameter(18, "NoRecordsContent", (RenderFragment)(b => AddBodyText(b, "No records found")));
            builder.AddComponentParameter(19, "Columns", (RenderFragment)BuildColumns);
            builder.AddComponentParameter(20, "PagerContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudDataGridPager<DeviceHistory>>(0);
                // The page sizes offered by the pager come from the shared PageGridConfig rather
                // than being set per table.
                b.AddComponentParameter(1, "PageSizeOptions", PageGridConfig.pageSizeOptions);
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Columns appear in the order they are added. Each property expression gives the grid that
        /// column's value and is evaluated for every row, so it must not dereference null. That is
        /// why every expression substitutes a fallback of the column's type. Titles mostly come
        /// from PageHelper.GetDisplayName applied to a lambda over the model.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            // Rendered with a four-digit year, slashes between date parts and a 24-hour clock,
            // while the grid still orders by the raw CreatedAt value.
            AddColumn(builder, x => x.CreatedAt, PageHelper.GetDisplayName<DeviceHistory>(p => p.CreatedAt),
                cell: item => b => b.AddContent(0, item.CreatedAt.ToString("yyyy/MM/dd HH:mm:ss")));
            AddColumn(builder, x => x.connected, PageHelper.GetDisplayName<DeviceHistory>(p => p.connected),
                cell: item => b => AddStatusChip(b, item.connected));
            AddColumn(builder, x => x.name, PageHelper.GetDisplayName<DeviceHistory>(p => p.name),
                cell: item => b => b.AddContent(0, item.name));
            AddColumn(builder, x => x.modelName, PageHelper.GetDisplayName<DeviceHistory>(p => p.modelName),
                cell: item => b => b.AddContent(0, item.modelName));
            // The cell shows ip, a colon, then port, but the column's property is ip alone, so the
            // grid's value for this column ignores the port.
            AddColumn(builder, x => x.ip, PageHelper.GetDisplayName<DeviceHistory>(p => p.ip),
                cell: item => b => b.AddContent(0, string.Concat(item.ip, ":", item.port)));
            // No cell template is passed, so PropertyColumn displays the version value itself.
            AddColumn(builder, x => x.version, PageHelper.GetDisplayName<DeviceHistory>(p => p.version));

            // For rows with no DeviceStats, the expression supplies 0 as the column value, but the
            // cell uses ?. and passes null to AddContent, which renders no text. Such rows
            // therefore show blank instead of 0.
            AddColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.serverCount,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.DeviceStats.serverCount), "text-align:right",
                item => b => b.AddContent(0, item.DeviceStats?.serverCount));
            AddColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.connectedServerCount,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.DeviceStats.connectedServerCount), "text-align:right",
                item => b => b.AddContent(0, item.DeviceStats?.connectedServerCount));
            AddColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.disconnectedServerCount,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.DeviceStats.disconnectedServerCount), "text-align:right",
                item => b => b.AddContent(0, item.DeviceStats?.disconnectedServerCount));
            AddColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.deviceCount,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.DeviceStats.deviceCount), "text-align:right",
                item => b => b.AddContent(0, item.DeviceStats?.deviceCount));
            AddColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.connectedDeviceCount,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.DeviceStats.connectedDeviceCount), "text-align:right",
                item => b => b.AddContent(0, item.DeviceStats?.connectedDeviceCount));
            AddColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.disconnectedDeviceCount,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.DeviceStats.disconnectedDeviceCount), "text-align:right",
                item => b => b.AddContent(0, item.DeviceStats?.disconnectedDeviceCount));
            AddColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.recordingDeviceCount,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.DeviceStats.recordingDeviceCount), "text-align:right",
                item => b => b.AddContent(0, item.DeviceStats?.recordingDeviceCount));

            // A missing nVRInfoHistory counts as offline in both the column value and the chip.
            // The title is the display name of the nVRInfoHistory property itself.
            AddColumn(builder, x => x.nVRInfoHistory == null ? false : x.nVRInfoHistory.isOnline,
                PageHelper.GetDisplayName<DeviceHistory>(p => p.nVRInfoHistory),
                cell: item => b => AddStatusChip(b, item.nVRInfoHistory != null && item.nVRInfoHistory.isOnline));

            // Only nVRInfoHistory and cpuUsage are null-checked, so respStats must be non-null
            // whenever nVRInfoHistory is present. The value is rounded to two decimals, for
            // example 37.456 becomes 37.46.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cpuUsage == null ? 0d : x.nVRInfoHistory.respStats.cpuUsage.usagePercentage,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cpuUsage.usagePercentage), "text-align:right",
                item => b => b.AddContent(0, Math.Round(item.nVRInfoHistory?.respStats.cpuUsage?.usagePercentage ?? 0d, 2)));
            // The grid's column value is the raw used figure. The cell converts used and total
            // through PageHelper.ConvertSize with "GB", rounds each to two decimals and joins them
            // as used over total. The title is a literal rather than a display name.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.memoryUsage == null ? 0d : x.nVRInfoHistory.respStats.memoryUsage.used,
                "Memory usage", "text-align:right",
                item => b => b.AddContent(0,
                    Math.Round(PageHelper.ConvertSize(item.nVRInfoHistory?.respStats.memoryUsage?.used ?? 0d, "GB"), 2) + " GB / " +
                    Math.Round(PageHelper.ConvertSize(item.nVRInfoHistory?.respStats.memoryUsage?.total ?? 0d, "GB"), 2) + " GB"));

            // These cyberSecurity counters have no cell template, so the grid shows the value from
            // the expression, which is 0 when nVRInfoHistory or cyberSecurity is missing.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? 0 : x.nVRInfoHistory.respStats.cyberSecurity.tcpSessions,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.tcpSessions), "text-align:right");
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? 0 : x.nVRInfoHistory.respStats.cyberSecurity.udpSessions,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.udpSessions), "text-align:right");
            // The fallback here is the string "NaN", so TProperty is inferred as string for these
            // upload and download columns.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? "NaN" : x.nVRInfoHistory.respStats.cyberSecurity.tcpUpload,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.tcpUpload), "text-align:right");
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? "NaN" : x.nVRInfoHistory.respStats.cyberSecurity.tcpDownload,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.tcpDownload), "text-align:right");
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? "NaN" : x.nVRInfoHistory.respStats.cyberSecurity.udpUpload,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.udpUpload), "text-align:right");
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? "NaN" : x.nVRInfoHistory.respStats.cyberSecurity.udpDownload,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.udpDownload), "text-align:right");
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? 0 : x.nVRInfoHistory.respStats.cyberSecurity.localPasswordErrors,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.localPasswordErrors), "text-align:right");
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.cyberSecurity == null ? 0 : x.nVRInfoHistory.respStats.cyberSecurity.webPasswordErrors,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.cyberSecurity.webPasswordErrors), "text-align:right");

            // Missing nvrInfo falls back to "Empty", which also makes these columns string-typed.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.nvrInfo == null ? "Empty" : x.nVRInfoHistory.respStats.nvrInfo.nvrName,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.nvrInfo.nvrName), "text-align:right");
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.nvrInfo == null ? "Empty" : x.nVRInfoHistory.respStats.nvrInfo.nvrFirmwareVersion,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.nvrInfo.nvrFirmwareVersion));
            // The cell casts the text to MarkupString, so it is inserted as HTML markup rather
            // than escaped text. The two branches use different sequence numbers for their single
            // content node.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.nvrInfo == null ? "Empty" : x.nVRInfoHistory.respStats.nvrInfo.DisplayNvrNicInfo,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.nvrInfo.DisplayNvrNicInfo),
                cell: item => b =>
                {
                    if (item.nVRInfoHistory?.respStats.nvrInfo != null)
                    {
                        b.AddContent(0, (MarkupString)item.nVRInfoHistory.respStats.nvrInfo.DisplayNvrNicInfo);
                    }
                    else
                    {
                        b.AddContent(1, "Empty");
                    }
                });

            // Shows the number of entries in ports, so ports must be non-null whenever poeStatus
            // is present.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.poeStatus == null ? 0 : x.nVRInfoHistory.respStats.poeStatus.ports.Count,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.poeStatus.ports));
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.storage == null ? 0 : x.nVRInfoHistory.respStats.storage.sataPorts,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.storage.sataPorts));
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.storage == null ? "Empty" : x.nVRInfoHistory.respStats.storage.DisksStatusDisplay,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.storage.DisksStatusDisplay));
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.storage == null ? "Empty" : x.nVRInfoHistory.respStats.storage.VolumesStatusDisplay,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.storage.VolumesStatusDisplay));
            // The fallback 0L keeps TProperty as long. The cell treats the value as Unix seconds:
            // 86400, for example, becomes midnight one day after the Unix epoch. The .DateTime of
            // that offset is written with default formatting.
            AddColumn(builder, x => x.nVRInfoHistory == null || x.nVRInfoHistory.respStats.nvrInfo == null ? 0L : x.nVRInfoHistory.respStats.nvrInfo.nvrLastBootTime,
                PageHelper.GetDisplayName<NVRInfoHistory>(p => p.respStats.nvrInfo.nvrLastBootTime), "text-align:right",
                item => b =>
                {
                    if (item.nVRInfoHistory?.respStats.nvrInfo != null)
                    {
                        b.AddContent(0, DateTimeOffset.FromUnixTimeSeconds(item.nVRInfoHistory.respStats.nvrInfo.nvrLastBootTime).DateTime);
                    }
                    else
                    {
                        b.AddContent(1, "Empty");
                    }
                });
        }

        /// <summary>
        /// TProperty is inferred from the expression, so the fallback's type in each call decides
        /// the column type. Without a cell template, PropertyColumn shows the property value.
        /// Optional parameters are added only when supplied, and their sequence numbers stay fixed
        /// even though they are conditional.
        /// </summary>
        private static void AddColumn<TProperty>(RenderTreeBuilder builder, Expression<Func<DeviceHistory, TProperty>> property, string title,
            string cellStyle = null, Func<DeviceHistory, RenderFragment> cell = null)
        {
            builder.OpenComponent<PropertyColumn<DeviceHistory, TProperty>>(0);
            builder.AddComponentParameter(1, "Property", property);
            builder.AddComponentParameter(2, "Title", title);
            builder.AddComponentParameter(3, "HeaderClass", "td-header");
            if (cellStyle != null)
            {
                builder.AddComponentParameter(4, "CellStyle", cellStyle);
            }
            if (cell != null)
            {
                // Adapts the simpler per-item fragment factory to the grid's CellTemplate shape by
                // passing through only context.Item.
                builder.AddComponentParameter(5, "CellTemplate", (RenderFragment<CellContext<DeviceHistory>>)(context => cell(context.Item)));
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Draws a small text chip: a green check with ONLINE when online is true, otherwise a red
        /// cross with OFFLINE. Label and ChildContent are set as attributes, not component
        /// parameters.
        /// </summary>
        private static void AddStatusChip(RenderTreeBuilder builder, bool online)
        {
            builder.OpenComponent<MudChip<DeviceHistory>>(0);
            builder.AddComponentParameter(1, "Icon", online ? "fas fa-check" : "fas fa-times");
            builder.AddComponentParameter(2, "Size", Size.Small);
            builder.AddComponentParameter(3, "Color", online ? Color.Success : Color.Error);
            builder.AddComponentParameter(4, "Variant", Variant.Text);
            builder.AddAttribute(5, "Label", true);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, online ? "ONLINE" : "OFFLINE")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Shared by the grid's loading and no-records slots, so both messages use body1
        /// typography.
        /// </summary>
        private static void AddBodyText(RenderTreeBuilder builder, string text)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.body1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
            builder.CloseComponent();
        }

        #endregion Render
    }
}
