/*
 * Renders a list item titled "PoE" that holds a read-only grid of every non-Lite PoE switch,
 * showing its online status and CPU and memory usage bars. On initialization it loads the rows
 * through GetSwitchDatas and then attaches Refresh to the service's AsyncRefreshRequested event.
 * Each refresh rebuilds the whole row list and asks for a rerender, and DisposeAsync detaches the
 * handler. Until the first render has finished, FirstRender makes the header and the table draw
 * wave skeletons; OnAfterRenderAsync then clears it and renders again. The markup is built by hand
 * as nested RenderFragments rather than from a template.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Device.PoE.Dto;
using HealthMonitor.Shared.Utils;
using Meltalix.Shared.Data.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Components.Device.PoE
{
    public class PoEWidget : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<PoEWidget> _logger { get; set; }
        [Inject] private IPoERepository PoERepository { get; set; }
        [Inject] private IPoEService PoEService { get; set; }
        /// <summary>
        /// Set true once Refresh is attached, so OnInitializedAsync subscribes at most once and
        /// DisposeAsync detaches only a handler that was actually attached.
        /// </summary>
        public bool _eventHasSubscribers = false;

        /// <summary>
        /// Replaced by a new list on each load, and rows are added one at a time, so a load that
        /// throws partway leaves only the rows built before the exception.
        /// </summary>
        public List<PoESwitchData> switchDatas { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // The first load finishes before Refresh is attached, so refresh events only start
            // reloading after the initial list exists.
            if (!_eventHasSubscribers)
            {
                _eventHasSubscribers = true;
                await GetSwitchDatas();
                PoEService.AsyncRefreshRequested += Refresh;
            }
        }

        /// <summary>
        /// Values above 90 give Error and all others give Success; for example, 90.5 gives Error
        /// and 90 gives Success.
        /// </summary>
        public Color getColor(double value)
        {
            return value > 90 ? Color.Error : Color.Success;
        }

        /// <summary>
        /// Only the first render does anything: it clears FirstRender and queues another render, so
        /// the skeletons give way to the real header and table. Later renders change nothing.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    FirstRender = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"PoESwitchList OnAfterRenderAsync Exception :{ex.Message}");
            }
        }

        public bool FirstRender { get; set; } = true;


        #region Private Method
        /// <summary>
        /// Detaching the handler stops the service from calling Refresh on a disposed component.
        /// There is no asynchronous work, so it returns a task that has already completed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_eventHasSubscribers)
            {
                PoEService.AsyncRefreshRequested -= Refresh;
                _eventHasSubscribers = false;
            }
            await Task.CompletedTask;
        }

        [Inject] private NavigationManager _navigationManager { get; set; }
        /// <summary>
        /// Raised by the service event, possibly off the renderer's context, so StateHasChanged
        /// goes through InvokeAsync. Exceptions are logged here and are not passed back to whoever
        /// raised the event.
        /// </summary>
        private async Task Refresh()
        {
            try
            {
                await GetSwitchDatas();
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"PoESwitchList Refresh Exception :{ex.Message}");
            }
        }
        /// <summary>
        /// Builds one row per switch by pairing it with its latest history entry from the
        /// repository and turning that entry's text readings into numbers. Exceptions are logged
        /// and leave switchDatas with whatever rows were added before the failure.
        /// </summary>
        private async Task GetSwitchDatas()
        {
            try
            {
                switchDatas = new List<PoESwitchData>();
                // Lite switches are left out of this widget.
                var datas = (await PoERepository.GetAllPoESwitchDevice()).Where(x=>x.PoEType != PoEType.Lite)
                    .ToList();
                foreach (var item in datas)
                {
                    var data = new PoESwitchData()
                    {
                        poeSwitch = item,
                        lastestHistory = await PoERepository.TakeLastorDefaultHistory(item)
                    };
                    // A switch with no history entry is still added, with CPUValue and
                    // MemoryUsagePercentValue left at 0.
                    if (data.lastestHistory != null)
                    {
                        // These "0" defaults are used when informationHistory is null, so both
                        // usage values then parse to 0.
                        string cpu = "0";
                        string freeRam = "0";
                        string totalRam = "0";
                        if(data.lastestHistory.informationHistory!= null)
                        {
                            // Strips the unit so the text can be parsed, for example "37%" becomes
                            // "37".
                            cpu = data.lastestHistory.informationHistory.cpu_load.Replace("%", "");
                            // If ram is null, ?. yields a null string; double.TryParse returns
                            // false for null, so the value falls back to 0 below.
                            freeRam = data.lastestHistory.informationHistory.ram?.free.Replace("KB", "");
                            totalRam = data.lastestHistory.informationHistory.ram?.total.Replace("KB", "");
                        }
                        // double.TryParse without a culture argument uses the current culture. Any
                        // text it cannot parse gives a value of 0.
                        if (!double.TryParse(cpu, out double result))
                        {
                            data.CPUValue = 0;
                        }
                        else
                        {
                            data.CPUValue = result;
                        }
                        if (!double.TryParse(freeRam, out double fRam))
                        {
                            fRam = 0;
                        }
                        if (!double.TryParse(totalRam, out double tRam))
                        {
                            tRam = 0;
                        }
                        // Used memory as a percentage of total memory. For example, with total
                        // 262144 and free 65536, (262144 − 65536) / 262144 × 100 = 75. A total of
                        // 0, or one that failed to parse, gives 0 and avoids dividing by zero.
                        var memUsage = tRam > 0 ? ((tRam - fRam) / tRam) * 100 : 0;
                        data.MemoryUsagePercentValue = memUsage;
                    }
                    switchDatas.Add(data);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"PoESwitchList GetSwitchDatas Exception :{ex.Message}");
            }
        }
        #endregion

        #region Rendering
        /// <summary>
        /// The outer MudList has a single expanded, dense item titled "PoE", and its nested list is
        /// the widget grid. Sequence numbers restart inside each lambda because every
        /// RenderFragment numbers its own frames.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudList<string>>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<MudListItem<string>>(2);
                listBuilder.AddComponentParameter(3, "Text", "PoE");
                listBuilder.AddComponentParameter(4, "Expanded", true);
                listBuilder.AddComponentParameter(5, "Dense", (bool?)true);
                listBuilder.AddComponentParameter(6, "NestedList", (RenderFragment)BuildWidgetGrid);
                listBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// A single full-width grid item (xs = 12) holds an outlined paper, and inside it two flat
        /// papers: the header first, then the switch table.
        /// </summary>
        private void BuildWidgetGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<MudItem>(0);
                gridBuilder.AddComponentParameter(1, "xs", 12);
                gridBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<MudPaper>(0);
                    itemBuilder.AddComponentParameter(1, "Class", "d-flex flex-column mud-width-full mud-height-full pa-2 widget-paper");
                    itemBuilder.AddComponentParameter(2, "Outlined", true);
                    itemBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(paperBuilder =>
                    {
                        paperBuilder.OpenComponent<MudPaper>(0);
                        paperBuilder.AddComponentParameter(1, "Class", "align-center");
                        paperBuilder.AddComponentParameter(2, "Elevation", 0);
                        paperBuilder.AddAttribute(3, "ChildContent", (RenderFragment)BuildHeader);
                        paperBuilder.CloseComponent();

                        paperBuilder.OpenComponent<MudPaper>(4);
                        paperBuilder.AddComponentParameter(5, "Class", "align-center");
                        paperBuilder.AddComponentParameter(6, "Elevation", 0);
                        paperBuilder.AddAttribute(7, "ChildContent", (RenderFragment)BuildSwitchTable);
                        paperBuilder.CloseComponent();
                    }));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// A 100px-tall, full-width wave placeholder shown in place of the header and the table
        /// until FirstRender is cleared.
        /// </summary>
        private void BuildSkeleton(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSkeleton>(0);
            builder.AddComponentParameter(1, "Animation", Animation.Wave);
            builder.AddComponentParameter(2, "Height", "100px");
            builder.AddComponentParameter(3, "Width", "100%");
            builder.CloseComponent();
        }

        /// <summary>
        /// After the first render this emits a left-aligned subtitle MudText with no child content.
        /// </summary>
        private void BuildHeader(RenderTreeBuilder builder)
        {
            if (FirstRender)
            {
                BuildSkeleton(builder);
                return;
            }
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(2, "Align", Align.Left);
            builder.CloseComponent();
        }

        /// <summary>
        /// Binds the read-only, striped, bordered data grid to switchDatas; BuildColumns supplies
        /// its columns.
        /// </summary>
        private void BuildSwitchTable(RenderTreeBuilder builder)
        {
            if (FirstRender)
            {
                BuildSkeleton(builder);
                return;
            }
            builder.OpenComponent<MudDataGrid<PoESwitchData>>(0);
            builder.AddComponentParameter(1, "Items", switchDatas);
            builder.AddComponentParameter(2, "Hover", true);
            builder.AddComponentParameter(3, "Dense", true);
            builder.AddComponentParameter(4, "Striped", true);
            builder.AddComponentParameter(5, "Bordered", true);
            builder.AddComponentParameter(6, "ReadOnly", true);
            builder.AddComponentParameter(7, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyColumn<PoESwitchData, string>>(0);
            // Every row gets poeSwitch from a repository item in GetSwitchDatas, so this
            // expression does not check for null.
            builder.AddComponentParameter(1, "Property", (System.Linq.Expressions.Expression<Func<PoESwitchData, string>>)(x => x.poeSwitch.Name));
            builder.AddComponentParameter(2, "Title", "Name");
            builder.AddComponentParameter(3, "HeaderClass", "td-header");
            builder.CloseComponent();

            // Devices without a stored reading keep lastestHistory null and show as offline.
            builder.OpenComponent<PropertyColumn<PoESwitchData, bool>>(4);
            builder.AddComponentParameter(5, "Property", (System.Linq.Expressions.Expression<Func<PoESwitchData, bool>>)(x => x.lastestHistory != null && x.lastestHistory.isOnline));
            builder.AddComponentParameter(6, "Title", "Status");
            builder.AddComponentParameter(7, "HeaderClass", "td-header");
            builder.AddComponentParameter(8, "CellTemplate", (RenderFragment<CellContext<PoESwitchData>>)(context => cellBuilder =>
            {
                // Uses the same null rule as the Property expression above, so a row without
                // history shows a red OFFLINE chip.
                bool online = context.Item.lastestHistory?.isOnline ?? false;
                cellBuilder.OpenComponent<MudChip<PoESwitchData>>(0);
                cellBuilder.AddComponentParameter(1, "Icon", online ? "fas fa-check" : "fas fa-times");
                cellBuilder.AddComponentParameter(2, "Size", Size.Small);
                cellBuilder.AddComponentParameter(3, "Color", online ? Color.Success : Color.Error);
                cellBuilder.AddComponentParameter(4, "Variant", Variant.Text);
                cellBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(chipBuilder =>
                {
                    chipBuilder.AddContent(0, online ? "ONLINE" : "OFFLINE");
                }));
                cellBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<PoESwitchData, double>>(9);
            // Unlike the memory column, the CPU cell shows CPUValue unrounded and does not zero it
            // for offline switches.
            builder.AddComponentParameter(10, "Property", (System.Linq.Expressions.Expression<Func<PoESwitchData, double>>)(x => x.CPUValue));
            builder.AddComponentParameter(11, "Title", PageHelper.GetDisplayName<PoESwitchData>(p => p.CPUValue));
            builder.AddComponentParameter(12, "HeaderClass", "td-header");
            builder.AddComponentParameter(13, "CellClass", "status-cell-value");
            builder.AddComponentParameter(14, "CellTemplate", (RenderFragment<CellContext<PoESwitchData>>)(context => cellBuilder =>
            {
                // The bar color comes from getColor, so a CPU value above 90 draws a red bar.
                BuildUsageCell(cellBuilder, getColor(context.Item.CPUValue), context.Item.CPUValue, $"{context.Item.CPUValue}%");
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<PoESwitchData, double>>(15);
            builder.AddComponentParameter(16, "Property", (System.Linq.Expressions.Expression<Func<PoESwitchData, double>>)(x => x.MemoryUsagePercentValue));
            builder.AddComponentParameter(17, "Title", PageHelper.GetDisplayName<PoESwitchData>(p => p.MemoryUsagePercentValue));
            builder.AddComponentParameter(18, "HeaderClass", "td-header");
            builder.AddComponentParameter(19, "CellClass", "status-cell-value");
            builder.AddComponentParameter(20, "CellTemplate", (RenderFragment<CellContext<PoESwitchData>>)(context => cellBuilder =>
            {
                // Offline rows show an empty bar and "0%", but the color still comes from the
                // stored value, so 95 stays red. Online values are rounded to two decimals, so
                // 66.6666 shows as "66.67%".
                bool online = context.Item.lastestHistory?.isOnline ?? false;
                double value = online ? context.Item.MemoryUsagePercentValue : 0;
                string text = online ? $"{Math.Round(context.Item.MemoryUsagePercentValue, 2)}%" : "0%";
                BuildUsageCell(cellBuilder, getColor(context.Item.MemoryUsagePercentValue), value, text);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out a horizontal stack, centered and spaced apart, with a large MudProgressLinear
        /// filled to value and the text label beside it.
        /// </summary>
        private void BuildUsageCell(RenderTreeBuilder builder, Color color, double value, string text)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Row", true);
            builder.AddComponentParameter(2, "Spacing", 3);
            builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(4, "Justify", (Justify?)Justify.SpaceBetween);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                stackBuilder.OpenComponent<MudProgressLinear>(0);
                stackBuilder.AddComponentParameter(1, "Color", color);
                stackBuilder.AddComponentParameter(2, "Size", Size.Large);
                stackBuilder.AddComponentParameter(3, "Value", value);
                stackBuilder.CloseComponent();

                stackBuilder.OpenComponent<MudText>(4);
                stackBuilder.AddComponentParameter(5, "Typo", Typo.subtitle2);
                stackBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(0, text);
                }));
                stackBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
        #endregion
    }
}
