/*
 * Renders a history table of PoE switch snapshots as a MudBlazor data grid, built in code through
 * BuildRenderTree instead of Razor markup. On the first render it draws only a pulsing skeleton.
 * OnAfterRenderAsync then clears FirstRender, calls UIService.InvokeReportRefreshAsync and
 * re-renders, so the grid replaces the skeleton. The grid takes its rows from deviceHistories and
 * its loading state from the cascaded dataLoading flag. Clicking a row's device count runs
 * ShowDialog, which loads that row's switch from the repository and opens a dialog listing the
 * snapshot's devices.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Device.PoE;
using HealthMonitor.Server.Components.Device.PoE.Dto;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Shared.Service;
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace HealthMonitor.Server.Components.Report.Table;

public class PoESwitchHistoryReportTable : ComponentBase, IAsyncDisposable
{
    [Inject]
    private ILogger<PoESwitchHistoryReportTable> _logger { get; set; }
    [Inject]
    private IUIService UIService { get; set; }
    [Inject]
    private NavigationManager _navigationManager { get; set; }
    [Parameter]
    public ReportDataType dataType { get; set; }
    /// <summary>
    /// Passed straight to the grid's Loading parameter, so while it is true the grid shows
    /// LoadingContent instead of rows.
    /// </summary>
    [CascadingParameter]
    public bool dataLoading { get; set; }


    [Inject] IDialogService DialogService { get; set; }
    [Inject] IPoERepository PoERepository { get; set; }

    /// <summary>
    /// Starts as an empty list, so until the parent binds rows the grid shows NoRecordsContent.
    /// </summary>
    [Parameter]
    public List<PoEInfoHistory> deviceHistories { get; set; } = new();

    /// <summary>
    /// Stays true until the first OnAfterRenderAsync. While true, BuildRenderTree emits only the
    /// skeleton and returns.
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
            // The firstRender argument is true only once per component instance, so the report
            // refresh runs once and not after every render.
            if (firstRender)
            {
                // The flag is cleared before the refresh is awaited. If the refresh throws, the
                // flag is already false but the re-render below is skipped, so the grid appears
                // only when something else triggers a render.
                FirstRender = false;
                await UIService.InvokeReportRefreshAsync();
                // Changing a field inside OnAfterRenderAsync does not schedule a render by itself,
                // so this explicit call is what swaps the skeleton for the grid.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so a failed refresh leaves the component on
            // screen instead of reaching the renderer.
            _logger.LogError(ex, $"{nameof(PoESwitchHistoryReportTable)} OnAfterRenderAsync Exception :" + ex.Message);
        }
    }
    /// <summary>
    /// Fetches the switch by the row's PoESwitchId, then passes it, the row's TableDevices and the
    /// Selected action to the dialog. The dialog reference is not awaited, so the method returns
    /// once the dialog is shown and reads no result from it.
    /// </summary>
    public async Task ShowDialog(PoEInfoHistory infoHistory)
    {
        // Escape closes the dialog, and it stretches to the full width allowed by the Large
        // maximum.
        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
        };
        var PoESwitch = await PoERepository.QueryPoESwitch(infoHistory.PoESwitchId);
        var parameters = new DialogParameters<PoEDeviceTableDialog>
        {
            {x=>x.poESwitch,PoESwitch },
            {x=>x.tableDevices,infoHistory.TableDevices },
            {x=>x.action,PoEDeviceTableAction.Selected }
        };
        var dialog = DialogService.Show<PoEDeviceTableDialog>("PoE Device History", parameters, options);
    }
    /// <summary>
    /// Holds no resources of its own and completes immediately.
    /// </summary>
    public async ValueTask DisposeAsync()
    {

        await Task.CompletedTask;
    }

    /// <summary>
    /// Only re-renders; it does not empty deviceHistories, so the grid redraws from whatever list
    /// is currently bound.
    /// </summary>
    public async Task ClearTable()
    {
        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(PoESwitchHistoryReportTable)} ClearTable Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// Every builder call uses a fixed literal sequence number, which Blazor's diffing uses to
    /// match output between renders. New calls need unused numbers, and existing ones should keep
    /// theirs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The early return means none of the grid's sequence numbers are used in this render.
        if (FirstRender)
        {
            builder.OpenComponent<MudSkeleton>(0);
            builder.AddComponentParameter(1, "Animation", Animation.Pulse);
            builder.AddComponentParameter(2, "Height", "100%");
            builder.AddComponentParameter(3, "Width", "100%");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudDataGrid<PoEInfoHistory>>(4);
        builder.AddComponentParameter(5, "Items", deviceHistories);
        builder.AddComponentParameter(6, "Hover", true);
        builder.AddComponentParameter(7, "Dense", true);
        builder.AddComponentParameter(8, "LoadingProgressColor", Color.Info);
        builder.AddComponentParameter(9, "Elevation", 3);
        builder.AddComponentParameter(10, "Loading", dataLoading);
        builder.AddComponentParameter(11, "Striped", true);
        builder.AddComponentParameter(12, "Bordered", true);
        builder.AddComponentParameter(13, "FixedHeader", true);
        builder.AddComponentParameter(14, "HorizontalScrollbar", true);
        builder.AddComponentParameter(15, "Class", "history-table");
        builder.AddComponentParameter(16, "HeaderClass", "datagrid-header");
        // Shown in place of rows while Loading, fed from dataLoading, is true.
        builder.AddComponentParameter(17, "LoadingContent", (RenderFragment)(loadingBuilder =>
        {
            loadingBuilder.OpenComponent<MudText>(18);
            loadingBuilder.AddComponentParameter(19, "Typo", Typo.body1);
            loadingBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(21, "Loading......")));
            loadingBuilder.CloseComponent();
        }));
        // Shown when Items has no elements.
        builder.AddComponentParameter(22, "NoRecordsContent", (RenderFragment)(emptyBuilder =>
        {
            emptyBuilder.OpenComponent<MudText>(23);
            emptyBuilder.AddComponentParameter(24, "Typo", Typo.body1);
            emptyBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(26, "No records found")));
            emptyBuilder.CloseComponent();
        }));
        builder.AddComponentParameter(27, "Columns", (RenderFragment)(columns =>
        {
            // For each column, the Property expression gives the value the grid sorts and filters
            // by. The Title comes from PageHelper.GetDisplayName, and CellTemplate controls what
            // is actually displayed.
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, DateTime>>(28);
            columns.AddComponentParameter(29, "Property", (System.Linq.Expressions.Expression<Func<PoEInfoHistory, DateTime>>)(x => x.CreatedAt));
            columns.AddComponentParameter(30, "Title", PageHelper.GetDisplayName<PoEInfoHistory>(p => p.CreatedAt));
            columns.AddComponentParameter(31, "HeaderClass", "td-header");
            columns.AddComponentParameter(32, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                // Uses a four-digit year, slash-separated date and 24-hour time, with no time zone
                // conversion.
                cell.AddContent(33, context.Item.CreatedAt.ToString("yyyy/MM/dd HH:mm:ss"));
            }));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<PoEInfoHistory, bool>>(35);
            columns.AddComponentParameter(36, "Property", (System.Linq.Expressions.Expression<Func<PoEInfoHistory, bool>>)(x => x.isOnline));
            columns.AddComponentParameter(37, "Title", PageHelper.GetDisplayName<PoEInfoHistory>(p => p.isOnline));
            columns.AddComponentParameter(38, "HeaderClass", "td-header");
            columns.AddComponentParameter(39, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                // Online and offline chips are separate branches with distinct sequence numbers,
                // so toggling isOnline replaces one chip with the other rather than updating it in
                // place.
                if (context.Item.isOnline)
                {
                    cell.OpenComponent<MudChip<PoEInfoHistory>>(40);
                    cell.AddComponentParameter(41, "Icon", "fas fa-check");
                    cell.AddComponentParameter(42, "Size", Size.Small);
                    cell.AddComponentParameter(43, "Color", Color.Success);
                    cell.AddComponentParameter(44, "Variant", Variant.Text);
                    cell.AddAttribute(45, "Label", true);
                    cell.AddAttribute(46, "ChildContent", (RenderFragment)(chip => chip.AddContent(47, "ONLINE")));
                    cell.CloseComponent();
                    return;
                }
                cell.OpenComponent<MudChip<PoEInfoHistory>>(48);
                cell.AddComponentParameter(49, "Icon", "fas fa-times");
                cell.AddComponentParameter(50, "Size", Size.Small);
                cell.AddComponentParameter(51, "Color", Color.Error);
                cell.AddComponentParameter(52, "Variant", Variant.Text);
                cell.AddAttribute(53, "Label", true);
                cell.AddAttribute(54, "ChildContent", (RenderFragment)(chip => chip.AddContent(55, "OFFLINE")));
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<PoEInfoHistory, decimal>>(57);
            // When a row has no informationHistory, getDecimalValue receives null, and that result
            // becomes the sort key.
            columns.AddComponentParameter(58, "Property", (System.Linq.Expressions.Expression<Func<PoEInfoHistory, decimal>>)(x => PageHelper.getDecimalValue(x.informationHistory == null ? null : x.informationHistory.cpu_load)));
            columns.AddComponentParameter(59, "Title", PageHelper.GetDisplayName<PoEInformationHistory>(p => p.cpu_load));
            columns.AddComponentParameter(60, "HeaderClass", "td-header");
            columns.AddComponentParameter(61, "CellStyle", "text-align:right");
            columns.AddComponentParameter(62, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                // The raw cpu_load is written as is. Rows without informationHistory show the
                // literal "0 %".
                if (context.Item.informationHistory != null)
                {
                    cell.AddContent(63, context.Item.informationHistory.cpu_load);
                    return;
                }
                cell.AddContent(64, "0 %");
            }));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<PoEInfoHistory, decimal>>(66);
            // Sorting uses free RAM only, even though the cell shows both free and total.
            columns.AddComponentParameter(67, "Property", (System.Linq.Expressions.Expression<Func<PoEInfoHistory, decimal>>)(x => PageHelper.getDecimalValue(x.informationHistory == null || x.informationHistory.ram == null ? null : x.informationHistory.ram.free)));
            columns.AddComponentParameter(68, "Title", PageHelper.GetDisplayName<PoEInformationHistory>(p => p.ram));
            columns.AddComponentParameter(69, "HeaderClass", "td-header");
            columns.AddComponentParameter(70, "CellStyle", "text-align:right");
            columns.AddComponentParameter(71, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                // The null-conditional check covers both a missing informationHistory and a
                // missing ram, and either case falls through to the zero text.
                if (context.Item.informationHistory?.ram != null)
                {
                    cell.AddContent(72, "Free : " + context.Item.informationHistory.ram.free + " /Total : " + context.Item.informationHistory.ram.total);
                    return;
                }
                cell.AddContent(73, "Free : 0 /Total : 0");
            }));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<PoEInfoHistory, int>>(75);
            // Rows with no statusHistory sort as 0 power used.
            columns.AddComponentParameter(76, "Property", (System.Linq.Expressions.Expression<Func<PoEInfoHistory, int>>)(x => x.statusHistory == null ? 0 : x.statusHistory.poe.total_power_used));
            columns.AddComponentParameter(77, "Title", PageHelper.GetDisplayName<PoEStatusHistory>(p => p.poe));
            columns.AddComponentParameter(78, "HeaderClass", "td-header");
            columns.AddComponentParameter(79, "CellStyle", "text-align:right");
            columns.AddComponentParameter(80, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                if (context.Item.statusHistory != null)
                {
                    // The 10d divisor forces floating-point division, so used 125 and allocated
                    // 3000 render as "12.5 W/ 300 W" instead of truncating 125 to 12.
                    cell.AddContent(81, string.Concat(context.Item.statusHistory.poe.total_power_used / 10d, " W/ ", context.Item.statusHistory.poe.total_power_allocate / 10d, " W"));
                    return;
                }
                cell.AddContent(82, "--");
            }));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<PoEInfoHistory, int>>(84);
            // The sort key is total_current_used, with 0 for rows that have no statusHistory. The
            // cell below shows "--" for those rows instead.
            columns.AddComponentParameter(85, "Property", (System.Linq.Expressions.Expression<Func<PoEInfoHistory, int>>)(x => x.statusHistory == null ? 0 : x.statusHistory.poe.total_current_used));
            columns.AddComponentParameter(86, "Title", PageHelper.GetDisplayName<PoEStatusHistory>(p => p.poe.total_current_used));
            columns.AddComponentParameter(87, "HeaderClass", "td-header");
            columns.AddComponentParameter(88, "CellStyle", "text-align:right");
            columns.AddComponentParameter(89, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                if (context.Item.statusHistory != null)
                {
                    // Shows the raw integer with a " [mA]" suffix and no scaling, unlike the power
                    // column.
                    cell.AddContent(90, context.Item.statusHistory.poe.total_current_used + " [mA]");
                    return;
                }
                cell.AddContent(91, "--");
            }));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<PoEInfoHistory, int>>(93);
            // Sorting by this column orders rows by how many devices the snapshot recorded.
            columns.AddComponentParameter(94, "Property", (System.Linq.Expressions.Expression<Func<PoEInfoHistory, int>>)(x => x.TableDevices.Count));
            columns.AddComponentParameter(95, "Title", PageHelper.GetDisplayName<PoEInfoHistory>(p => p.TableDevices));
            columns.AddComponentParameter(96, "HeaderClass", "td-header");
            columns.AddComponentParameter(97, "CellStyle", "text-align:right");
            columns.AddComponentParameter(98, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                cell.OpenComponent<MudLink>(99);
                // Creating the callback with this as receiver makes Blazor re-render this
                // component after the click handler's task completes. Each row's closure captures
                // its own context.Item.
                cell.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDialog(context.Item)));
                cell.AddComponentParameter(101, "Color", Color.Info);
                cell.AddAttribute(102, "ChildContent", (RenderFragment)(link => link.AddContent(103, context.Item.TableDevices.Count.ToString())));
                cell.CloseComponent();
            }));
            columns.CloseComponent();
        }));
        builder.AddComponentParameter(104, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudDataGridPager<PoEInfoHistory>>(105);
            // Page size choices come from the shared PageGridConfig, so every grid using it offers
            // the same sizes.
            pager.AddComponentParameter(106, "PageSizeOptions", PageGridConfig.pageSizeOptions);
            pager.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
