/*
 * Shows the stored history records of one PoE switch in a sortable, filterable, paged MudDataGrid.
 * The switch arrives as a cascading parameter. Until the first render finishes, FirstRender keeps
 * the grid in its loading state and shows a skeleton in place of the columns. After that first
 * render, the component subscribes to PoEService.AsyncRefreshRequested, loads the records from the
 * last startMinute minutes, sorts them newest first and renders again. Each later refresh event
 * asks the repository for records and merges in any whose Id is not yet listed. DisposeAsync
 * detaches the handler.
 */
using System.Linq.Expressions;
using HealthMonitor.Shared;
using HealthMonitor.Shared.Utils;
using Meltalix.Shared.Data.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Meltalix.Shared.ServiceAPILib.Services;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using HealthMonitor.LocalStorage.Repository;
using Meltalix.Shared.Data;
using HealthMonitor.LocalStorage.Models;
using Meltalix.Shared.Data.Dto;
using HealthMonitor.Server.Components.Device.PoE.Dto;

namespace HealthMonitor.Server.Components.Device.PoE;

public class PoEHistoryTable : ComponentBase, IAsyncDisposable
{
    #region ==================== 自訂變數 ====================

    /// <summary>
    /// Starts true and is set to false once in the first OnAfterRenderAsync; BuildRenderTree reads
    /// it both for the grid's Loading flag and to choose skeleton or real columns.
    /// </summary>
    public bool FirstRender { get; set; } = true;

    /// <summary>
    /// Length of the initial load window in minutes, counted back from local DateTime.Now; with the
    /// default 60, a load at 10:30 asks for records from 09:30 on.
    /// </summary>
    public int startMinute { get; set; } = 60;

    #endregion

    #region ==================== 自訂Attribute ====================

    [Inject] private ILogger<PoEHistoryTable> _logger { get; set; } = default!;

    /// <summary>
    /// Matched by type against an enclosing CascadingValue&lt;PoESwitch&gt;, such as the one
    /// PoESwitchHistoryDialog renders; used for both repository queries and handed on to the device
    /// dialog.
    /// </summary>
    [CascadingParameter]
    public PoESwitch vSSDevice { get; set; } = default!;

    [Inject]
    private NavigationManager _navigationManager { get; set; } = default!;

    [Inject]
    private IPoERepository PoERepository { get; set; } = default!;

    [Inject]
    private IPoEService PoEService { get; set; } = default!;

    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// Stays null until the first-render load assigns it; every change then replaces it with a
    /// newly sorted list, so the grid receives a new Items reference.
    /// </summary>
    public List<PoEInfoHistory> DeviceHistories { get; set; }

    #endregion

    #region ==================== Method ====================

    /// <summary>
    /// Opened from the link in the device-count column; passes the switch, that record's
    /// TableDevices and the Selected action to PoEDeviceTableDialog. Show is not awaited, so this
    /// returns as soon as the dialog is requested.
    /// </summary>
    public async Task ShowDialog(PoEInfoHistory infoHistory)
    {
        // 使用 MudBlazor 的 IDialogService 服務來顯示一個自定義對話框
        var options = new DialogOptions
        {
            // 將對話框的 CloseOnEscapeKey 設為 true，表示可以通過按下 Escape 鍵來關閉對話框
            CloseOnEscapeKey = true,

            MaxWidth = MaxWidth.Medium,
            FullWidth = true,
        };
        // Typed DialogParameters bind each value to a dialog property through an expression
        // instead of a string name.
        var parameters = new DialogParameters<PoEDeviceTableDialog>
        {
            // 將設備的詳細信息 model 傳遞給對話框
            { x => x.poESwitch, vSSDevice },
            { x => x.tableDevices, infoHistory.TableDevices },

            { x => x.action, PoEDeviceTableAction.Selected },
        };

        DialogService.Show<PoEDeviceTableDialog>("PoE Device History", parameters, options);


    }

    #region 背景執行

    /// <summary>
    /// 非同步處置
    /// </summary>
    /// <returns></returns>
    public async ValueTask DisposeAsync()
    {

        // Detaches the handler attached in the first-render branch of OnAfterRenderAsync, so the
        // service stops calling Refresh on a disposed component.
        PoEService.AsyncRefreshRequested -= Refresh;


        // Nothing here is asynchronous; awaiting a completed task only satisfies the async
        // ValueTask signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Handler for PoEService.AsyncRefreshRequested; merges newly fetched records into
    /// DeviceHistories and re-renders when one is added.
    /// </summary>
    private async Task Refresh()
    {

        try
        {
            // The argument 1 is passed as is to the repository together with the current switch; a
            // null result leaves the table unchanged.
            var histories = await PoERepository.TakePoEHistories(vSSDevice, 1);

            if (histories != null)
            {
                foreach (var history in histories)
                {
                    // Deduplicates by Id, so repeated events that return the same record add no
                    // extra rows: with Ids 5 and 6 listed, a fetched 6 is skipped and a fetched 7
                    // is added.
                    if (!DeviceHistories.Any(x => x.Id == history.Id))
                    {
                        DeviceHistories.Add(history);
                        // Re-sorts the whole list after each insert so the newest CreatedAt stays
                        // at the top, whatever order the repository returns.
                        DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();
                        // InvokeAsync moves the render request onto the component's dispatcher,
                        // because the event may be raised from outside it; one render runs per
                        // added record.
                        await InvokeAsync(StateHasChanged);
                    }


                }

            }
        }
        catch (Exception Exception)
        {
            // Errors are logged and not rethrown, so a failed fetch does not propagate to whoever
            // raised the refresh event.
            _logger.LogError(Exception, $"PoEHistoryTable Refresh Exception :{Exception.Message}");
        }




    }


    #endregion


    #endregion

    #region ==================== Component生命週期 ====================

    /// <summary>
    /// 元件初始化時或參數變更時觸發
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    /// <summary>
    /// 在元件的 DOM 運行時呼叫
    /// </summary>
    /// <param name="firstRender"></param>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Subscription and initial load happen only once; later renders skip this whole block.
            if (firstRender)
            {
                // 標記此方法已執行
                FirstRender = false;

                // The handler is attached before the initial query, so refresh events can reach
                // Refresh while that query is still awaited.
                PoEService.AsyncRefreshRequested += Refresh;

                var startTime = DateTime.Now.AddMinutes(-startMinute);
                var deviceHistories = await PoERepository.GetPoEHistoriesByTimeRange(vSSDevice, startTime);
                DeviceHistories = deviceHistories;
                // Sorts newest first, the same order Refresh keeps when it inserts records.
                DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();

                // OnAfterRenderAsync does not re-render by itself; this render picks up the loaded
                // list and the false FirstRender, swapping the skeleton for the columns.
                await InvokeAsync(StateHasChanged);

            }

        }
        catch (Exception Exception)
        {
            _logger.LogError(Exception, $"PoEHistoryTable OnAfterRenderAsync Exception :{Exception.Message}");
        }
    }

    #endregion

    #region ==================== 畫面配置 ====================

    /// <summary>
    /// 繪製歷史資料表
    /// </summary>
    /// <param name="builder"></param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match each frame across
        // renders; they must stay unique within this method.
        builder.OpenComponent<MudDataGrid<PoEInfoHistory>>(0);
        builder.AddComponentParameter(1, "ColumnResizeMode", ResizeMode.Column);
        builder.AddComponentParameter(2, "Items", DeviceHistories);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Hover", true);
        builder.AddComponentParameter(5, "Elevation", 3);
        builder.AddComponentParameter(6, "Loading", FirstRender);
        builder.AddComponentParameter(7, "Striped", true);
        builder.AddComponentParameter(8, "Bordered", true);
        builder.AddComponentParameter(9, "FixedHeader", true);
        builder.AddComponentParameter(10, "Filterable", true);
        builder.AddComponentParameter(11, "HeaderClass", "datagrid-header");
        // Each PropertyColumn's Property expression gives the value used for sorting and
        // filtering, while its CellTemplate controls what the cell shows, so the two can differ.
        builder.AddComponentParameter(12, "Columns", (RenderFragment)(columns =>
        {
            // 資料尚未載入時顯示骨架
            if (FirstRender)
            {
                // While loading, the column fragment holds only a skeleton and returns early; no
                // columns are defined.
                columns.OpenComponent<MudSkeleton>(13);
                columns.AddComponentParameter(14, "Height", "100%");
                columns.AddComponentParameter(15, "Animation", Animation.Wave);
                columns.CloseComponent();
                return;
            }

            // 連線狀態
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, bool>>(16);
            // Sorting and filtering use the raw bool, while the cell shows an ONLINE or OFFLINE
            // chip.
            columns.AddComponentParameter(17, "Property", (Expression<Func<PoEInfoHistory, bool>>)(x => x.isOnline));
            columns.AddComponentParameter(18, "Title", PageHelper.GetDisplayName<PoEInfoHistory>(p => p.isOnline));
            columns.AddComponentParameter(19, "HeaderClass", "td-header");
            columns.AddComponentParameter(20, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                if (context.Item.isOnline)
                {
                    cell.OpenComponent<MudChip<PoEInfoHistory>>(21);
                    cell.AddComponentParameter(22, "Icon", "fas fa-check");
                    cell.AddComponentParameter(23, "Size", Size.Small);
                    cell.AddComponentParameter(24, "Color", Color.Success);
                    cell.AddComponentParameter(25, "Variant", Variant.Text);
                    cell.AddAttribute(26, "Label", true);
                    cell.AddComponentParameter(27, "ChildContent", (RenderFragment)(chip => chip.AddContent(28, "ONLINE")));
                    cell.CloseComponent();
                }
                else
                {
                    cell.OpenComponent<MudChip<PoEInfoHistory>>(29);
                    cell.AddComponentParameter(30, "Icon", "fas fa-times");
                    cell.AddComponentParameter(31, "Size", Size.Small);
                    cell.AddComponentParameter(32, "Color", Color.Error);
                    cell.AddComponentParameter(33, "Variant", Variant.Text);
                    cell.AddAttribute(34, "Label", true);
                    cell.AddComponentParameter(35, "ChildContent", (RenderFragment)(chip => chip.AddContent(36, "OFFLINE")));
                    cell.CloseComponent();
                }
            }));
            columns.CloseComponent();

            // CPU 負載
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, decimal>>(38);
            // Sort key is cpu_load through PageHelper.getDecimalValue, with null passed when the
            // record has no informationHistory.
            columns.AddComponentParameter(39, "Property", (Expression<Func<PoEInfoHistory, decimal>>)(x => PageHelper.getDecimalValue(x.informationHistory == null ? null : x.informationHistory.cpu_load)));
            columns.AddComponentParameter(40, "Title", PageHelper.GetDisplayName<PoEInformationHistory>(p => p.cpu_load));
            columns.AddComponentParameter(41, "HeaderClass", "td-header");
            columns.AddComponentParameter(42, "CellStyle", "text-align:right");
            columns.AddComponentParameter(43, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                if (context.Item.informationHistory != null)
                {
                    // Writes cpu_load as it is stored; a missing informationHistory shows the
                    // fixed text "0 %" instead.
                    cell.AddContent(44, context.Item.informationHistory.cpu_load);
                }
                else
                {
                    cell.AddContent(45, "0 %");
                }
            }));
            columns.CloseComponent();

            // 記憶體
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, decimal>>(47);
            // Sorts by free memory only, though the cell shows free and total.
            columns.AddComponentParameter(48, "Property", (Expression<Func<PoEInfoHistory, decimal>>)(x => PageHelper.getDecimalValue(x.informationHistory == null || x.informationHistory.ram == null ? null : x.informationHistory.ram.free)));
            // Cell text combines both values, e.g. free 512 and total 1024 give "Free : 512 /Total
            // : 1024".
            columns.AddComponentParameter(49, "Title", PageHelper.GetDisplayName<PoEInformationHistory>(p => p.ram));
            columns.AddComponentParameter(50, "HeaderClass", "td-header");
            columns.AddComponentParameter(51, "CellStyle", "text-align:right");
            columns.AddComponentParameter(52, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                if (context.Item.informationHistory?.ram != null)
                {
                    cell.AddContent(53, "Free : " + context.Item.informationHistory.ram.free + " /Total : " + context.Item.informationHistory.ram.total);
                }
                else
                {
                    cell.AddContent(54, "Free : 0 /Total : 0");
                }
            }));
            columns.CloseComponent();

            // 功率使用量
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, int>>(55);
            // Sorts by the raw total_power_used, with 0 when statusHistory is null; a present
            // statusHistory is expected to have a non-null poe.
            columns.AddComponentParameter(56, "Property", (Expression<Func<PoEInfoHistory, int>>)(x => x.statusHistory == null ? 0 : x.statusHistory.poe.total_power_used));
            columns.AddComponentParameter(57, "Title", PageHelper.GetDisplayName<PoEStatusHistory>(p => p.poe));
            columns.AddComponentParameter(58, "HeaderClass", "td-header");
            columns.AddComponentParameter(59, "CellStyle", "text-align:right");
            columns.AddComponentParameter(60, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                if (context.Item.statusHistory != null)
                {
                    // Stored power values are divided by 10 for display, i.e. treated as tenths of
                    // a watt: used 125 and allocated 300 print "12.5 W/ 30 W".
                    cell.AddContent(61, $"{context.Item.statusHistory.poe.total_power_used / 10d} W/ {context.Item.statusHistory.poe.total_power_allocate / 10d} W");
                }
                else
                {
                    cell.AddContent(62, "--");
                }
            }));
            columns.CloseComponent();

            // 電流使用量
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, int>>(64);
            // Sorts by raw total_current_used, with 0 when statusHistory is null, matching the
            // power column's fallback.
            columns.AddComponentParameter(65, "Property", (Expression<Func<PoEInfoHistory, int>>)(x => x.statusHistory == null ? 0 : x.statusHistory.poe.total_current_used));
            columns.AddComponentParameter(66, "Title", PageHelper.GetDisplayName<PoEStatusHistory>(p => p.poe.total_current_used));
            columns.AddComponentParameter(67, "HeaderClass", "td-header");
            columns.AddComponentParameter(68, "CellStyle", "text-align:right");
            columns.AddComponentParameter(69, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                if (context.Item.statusHistory != null)
                {
                    cell.AddContent(70, $"{context.Item.statusHistory.poe.total_current_used} [mA]");
                }
                else
                {
                    cell.AddContent(71, "--");
                }
            }));
            columns.CloseComponent();

            // 連接設備數量
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, int>>(73);
            // Sorts and filters by the number of TableDevices; the list is read without a null
            // check here and in the cell.
            columns.AddComponentParameter(74, "Property", (Expression<Func<PoEInfoHistory, int>>)(x => x.TableDevices.Count));
            columns.AddComponentParameter(75, "Title", PageHelper.GetDisplayName<PoEInfoHistory>(p => p.TableDevices));
            columns.AddComponentParameter(76, "HeaderClass", "td-header");
            columns.AddComponentParameter(77, "CellStyle", "text-align:right");
            columns.AddComponentParameter(78, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                cell.OpenComponent<MudLink>(79);
                // EventCallback created with this as receiver, so the table re-renders after the
                // click handler's task completes.
                cell.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDialog(context.Item)));
                cell.AddComponentParameter(81, "Color", Color.Info);
                cell.AddComponentParameter(82, "ChildContent", (RenderFragment)(link => link.AddContent(83, context.Item.TableDevices.Count.ToString())));
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            // 建立時間
            columns.OpenComponent<PropertyColumn<PoEInfoHistory, DateTime>>(85);
            columns.AddComponentParameter(86, "Property", (Expression<Func<PoEInfoHistory, DateTime>>)(x => x.CreatedAt));
            columns.AddComponentParameter(87, "Title", PageHelper.GetDisplayName<PoEInfoHistory>(p => p.CreatedAt));
            columns.AddComponentParameter(88, "HeaderClass", "td-header");
            columns.AddComponentParameter(89, "CellTemplate", (RenderFragment<CellContext<PoEInfoHistory>>)(context => cell =>
            {
                // In a custom format string, '/' and ':' are replaced by the current culture's
                // date and time separators.
                cell.AddContent(90, context.Item.CreatedAt.ToString("yyyy/MM/dd HH:mm:ss"));
            }));
            columns.CloseComponent();
        }));
        builder.AddComponentParameter(91, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudDataGridPager<PoEInfoHistory>>(92);
            // Page size choices come from the shared PageGridConfig, so this grid's pager matches
            // the others that use it.
            pager.AddComponentParameter(93, "PageSizeOptions", PageGridConfig.pageSizeOptions);
            pager.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion
}
