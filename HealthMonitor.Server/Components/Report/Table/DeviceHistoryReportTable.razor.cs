/*
 * Renders a list of DeviceHistory records as a MudBlazor data grid, built by hand in
 * BuildRenderTree instead of Razor markup. The first render shows only a pulsing skeleton.
 * OnAfterRenderAsync then clears FirstRender, calls UIService.InvokeReportRefreshAsync and
 * re-renders, which swaps the skeleton for the grid. The columns depend on dataType: Server adds
 * version and seven DeviceStats count columns, while any other value adds recording state and
 * recording-mode columns. Every column goes through AddColumn, which builds a PropertyColumn with
 * a display-name title and an optional cell template; AddCountColumn adds right-aligned integer
 * counts on top of it.
 */
using System.Linq.Expressions;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Shared.Service;
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Components.Report.Table
{
    public class DeviceHistoryReportTable : ComponentBase, IAsyncDisposable
    {

        [Inject]
        private ILogger<DeviceHistoryReportTable> _logger { get; set; } = default!;

        [Inject]
        private IUIService UIService { get; set; }

        [Parameter]
        public ReportDataType dataType { get; set; }

        [CascadingParameter]
        public bool dataLoading { get; set; } = false;

        [Inject]
        private NavigationManager _navigationManager { get; set; }

        [Parameter]
        public List<DeviceHistory> deviceHistories { get; set; } = new List<DeviceHistory>();

        /// <summary>
        /// BuildRenderTree reads this flag to choose between the skeleton and the grid. Only the
        /// first OnAfterRenderAsync pass sets it to false.
        /// </summary>
        public bool FirstRender { get; set; } = true;

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // Cleared before the refresh is awaited, so any render that happens during the
                    // refresh already draws the grid.
                    FirstRender = false;
                    await UIService.InvokeReportRefreshAsync();
                    // OnAfterRenderAsync does not re-render the component by itself. Without this
                    // call the skeleton would stay until something else triggered a render.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. FirstRender is already false by then, so
                // a failed refresh still leaves the grid on screen.
                _logger.LogError(e, "DeviceHistoryReportTable OnAfterRenderAsync Exception :" + e.Message);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Only re-renders the component and does not touch deviceHistories. The grid shows
        /// whatever the list holds at that moment.
        /// </summary>
        public async Task ClearTable()
        {
            try
            {
                // InvokeAsync runs the render request on the renderer's dispatcher, so this method
                // can be called from outside the component's own event handlers.
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DeviceHistoryReportTable ClearTable Exception :" + e.Message);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (FirstRender)
            {
                // The skeleton uses sequence numbers 0 to 3 and the grid uses 4 to 20. Because the
                // two branches never share numbers, the renderer treats them as different frames
                // when it switches between them.
                builder.OpenComponent<MudSkeleton>(0);
                builder.AddAttribute(1, "Animation", Animation.Pulse);
                builder.AddAttribute(2, "Height", "100%");
                builder.AddAttribute(3, "Width", "100%");
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudDataGrid<DeviceHistory>>(4);
            builder.AddAttribute(5, "Items", deviceHistories);
            builder.AddAttribute(6, "Dense", true);
            builder.AddAttribute(7, "Hover", true);
            builder.AddAttribute(8, "LoadingProgressColor", Color.Info);
            builder.AddAttribute(9, "Elevation", 3);
            builder.AddAttribute(10, "Loading", dataLoading);
            builder.AddAttribute(11, "Striped", true);
            builder.AddAttribute(12, "Bordered", true);
            builder.AddAttribute(13, "FixedHeader", true);
            builder.AddAttribute(14, "HorizontalScrollbar", true);
            builder.AddAttribute(15, "Class", "history-table");
            builder.AddAttribute(16, "HeaderClass", "datagrid-header");
            builder.AddAttribute(17, "LoadingContent", MessageText("Loading......"));
            builder.AddAttribute(18, "NoRecordsContent", MessageText("No records found"));
            // The method group becomes a RenderFragment, so the grid calls BuildColumns with its
            // own builder when it lays out its columns.
            builder.AddAttribute(19, "Columns", (RenderFragment)BuildColumns);
            builder.AddAttribute(20, "PagerContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudDataGridPager<DeviceHistory>>(0);
                pager.AddAttribute(1, "PageSizeOptions", PageGridConfig.pageSizeOptions);
                pager.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildColumns(RenderTreeBuilder builder)
        {
            // Each column sits in its own region, which lets AddColumn reuse sequence numbers 0 to
            // 5 for every column without clashes. It also keeps diffing stable when dataType adds
            // or removes columns.
            builder.OpenRegion(0);
            AddColumn(builder, x => x.CreatedAt, p => p.CreatedAt, null,
                context => content => content.AddContent(0, context.Item.CreatedAt.ToString("yyyy/MM/dd HH:mm:ss")));
            builder.CloseRegion();

            builder.OpenRegion(1);
            AddColumn(builder, x => x.connected, p => p.connected, null,
                context => ConnectionChip(context.Item.connected));
            builder.CloseRegion();

            builder.OpenRegion(2);
            AddColumn(builder, x => x.name, p => p.name, null,
                context => content => content.AddContent(0, context.Item.name));
            builder.CloseRegion();

            builder.OpenRegion(3);
            AddColumn(builder, x => x.modelName, p => p.modelName, null,
                context => content => content.AddContent(0, context.Item.modelName));
            builder.CloseRegion();

            builder.OpenRegion(4);
            AddColumn(builder, x => x.ip, p => p.ip, null,
                context => content => content.AddContent(0, string.Concat(context.Item.ip, ":", context.Item.port)));
            builder.CloseRegion();

            if (dataType == ReportDataType.Server)
            {
                builder.OpenRegion(5);
                // The type argument is written out because both optional arguments are null, so
                // the grid shows the version string with its default formatting.
                AddColumn<string>(builder, x => x.version, p => p.version, null, null);
                builder.CloseRegion();

                builder.OpenRegion(6);
                // The property expression turns a missing DeviceStats into 0 for sorting. The
                // value delegate returns null instead, so the cell stays blank rather than showing
                // 0. The title expression is used only for the header text.
                AddCountColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.serverCount, p => p.DeviceStats.serverCount, item => item.DeviceStats?.serverCount);
                builder.CloseRegion();

                builder.OpenRegion(7);
                AddCountColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.connectedServerCount, p => p.DeviceStats.connectedServerCount, item => item.DeviceStats?.connectedServerCount);
                builder.CloseRegion();

                builder.OpenRegion(8);
                AddCountColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.disconnectedServerCount, p => p.DeviceStats.disconnectedServerCount, item => item.DeviceStats?.disconnectedServerCount);
                builder.CloseRegion();

                builder.OpenRegion(9);
                AddCountColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.deviceCount, p => p.DeviceStats.deviceCount, item => item.DeviceStats?.deviceCount);
                builder.CloseRegion();

                builder.OpenRegion(10);
                AddCountColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.connectedDeviceCount, p => p.DeviceStats.connectedDeviceCount, item => item.DeviceStats?.connectedDeviceCount);
                builder.CloseRegion();

                builder.OpenRegion(11);
                AddCountColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.disconnectedDeviceCount, p => p.DeviceStats.disconnectedDeviceCount, item => item.DeviceStats?.disconnectedDeviceCount);
                builder.CloseRegion();

                builder.OpenRegion(12);
                AddCountColumn(builder, x => x.DeviceStats == null ? 0 : x.DeviceStats.recordingDeviceCount, p => p.DeviceStats.recordingDeviceCount, item => item.DeviceStats?.recordingDeviceCount);
                builder.CloseRegion();
                // Returning here means a Server report never gets the recording columns below.
                return;
            }

            builder.OpenRegion(13);
            AddColumn(builder, x => x.isRecording, p => p.isRecording, null,
                context => content => content.AddContent(0, VSSHelper.GetRecordingDisplayName(context.Item.isRecording)));
            builder.CloseRegion();

            builder.OpenRegion(14);
            // Rows are sorted by how many recording modes they have, while the cell shows the text
            // that VSSHelper builds from the list.
            AddColumn(builder, x => x.RecordingModes.Count, p => p.RecordingModes, null,
                context => content => content.AddContent(0, VSSHelper.GetDisplayReocrdingMode(context.Item.RecordingModes)));
            builder.CloseRegion();
        }

        /// <summary>
        /// Sequence numbers are fixed per attribute, so leaving out CellStyle (3) or CellTemplate
        /// (5) just leaves a gap. When one of them is left out, PropertyColumn keeps its own
        /// default for it.
        /// </summary>
        private static void AddColumn<TProperty>(RenderTreeBuilder builder,
            Expression<Func<DeviceHistory, TProperty>> property,
            Expression<Func<DeviceHistory, object>> title,
            string? cellStyle,
            RenderFragment<CellContext<DeviceHistory>>? cellTemplate)
        {
            builder.OpenComponent<PropertyColumn<DeviceHistory, TProperty>>(0);
            builder.AddAttribute(1, "Property", property);
            builder.AddAttribute(2, "Title", PageHelper.GetDisplayName<DeviceHistory>(title));
            if (cellStyle != null)
            {
                builder.AddAttribute(3, "CellStyle", cellStyle);
            }
            builder.AddAttribute(4, "HeaderClass", "td-header");
            if (cellTemplate != null)
            {
                builder.AddAttribute(5, "CellTemplate", cellTemplate);
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Puts a right-aligned style and a template that prints the nullable value on top of
        /// AddColumn. For example, a row whose DeviceStats is null sorts as 0 but shows an empty
        /// cell.
        /// </summary>
        private static void AddCountColumn(RenderTreeBuilder builder,
            Expression<Func<DeviceHistory, int>> property,
            Expression<Func<DeviceHistory, object>> title,
            Func<DeviceHistory, int?> value)
        {
            AddColumn(builder, property, title, "text-align:right",
                context => content => content.AddContent(0, value(context.Item)));
        }

        /// <summary>
        /// A true value gives a green check chip labelled ONLINE, and false gives a red cross chip
        /// labelled OFFLINE.
        /// </summary>
        private static RenderFragment ConnectionChip(bool connected) => builder =>
        {
            builder.OpenComponent<MudChip<DeviceHistory>>(0);
            builder.AddAttribute(1, "Icon", connected ? "fas fa-check" : "fas fa-times");
            builder.AddAttribute(2, "Size", (Size?)Size.Small);
            builder.AddAttribute(3, "Color", (Color?)(connected ? Color.Success : Color.Error));
            builder.AddAttribute(4, "Variant", (Variant?)Variant.Text);
            builder.AddAttribute(5, "Label", true);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, connected ? "ONLINE" : "OFFLINE")));
            builder.CloseComponent();
        };

        /// <summary>
        /// Used for the grid's loading and no-records messages, shown as body text.
        /// </summary>
        private static RenderFragment MessageText(string text) => builder =>
        {
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "Typo", Typo.body1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        };
    }
}
