/*
 * Shows a dialog that lists system events in a chosen time window, for one node when NodeUID is
 * set or for all nodes when it is empty. After the first render, SearchEvents turns the shared
 * timeFilter into a from/to range through GetTimeRange, loads events from the repository, sorts
 * them newest first and attaches cached device data to each one. The whole UI is built in code:
 * BuildRenderTree nests the filter panel, the results grid and the close button, and each render
 * reads the shared searchResults, isLoading and timeFilter fields. The Search and Clear buttons
 * rerun the same load, and Close cancels the dialog instance cascaded by MudBlazor.
 */
using System.Linq.Expressions;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Composite;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Newtonsoft.Json.Linq;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Components.Report
{

    public class EventSearchDialog : ComponentBase
    {
        [Inject] private ILogger<EventSearchDialog> _logger { get; set; }
        [Inject] private ISystemEventRepository _systemEventRepository { get; set; }
        [Inject] private IReportService _reportService { get; set; }
        [Inject] private IVSSService _vssService { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }

        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog; Cancel uses it to close the dialog.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

        /// <summary>
        /// When null or empty, GetSystemEventsAsync loads events for all nodes instead of one.
        /// </summary>
        [Parameter] public string NodeUID { get; set; }

        private bool firstRender = true;
        /// <summary>
        /// Drives the Loading state of both the Search button and the data grid. SearchEvents sets
        /// it to true at its start and resets it in its finally block.
        /// </summary>
        private bool isLoading = false;

        /// <summary>
        /// Holds the rows bound to the grid and the count shown in the action row. It is replaced
        /// with an empty list when there are no results or an error occurs, so it is never null.
        /// </summary>
        private List<SystemEvent> searchResults = new();
        /// <summary>
        /// Passed down as a cascading value to FilterTimePicker, and GetTimeRange reads it at
        /// search time. The default is a relative one-hour window. The StartTime and EndTime set
        /// here are fixed when the component is constructed, and GetTimeRange ignores them while
        /// the type is Relative.
        /// </summary>
        private ExploreTimeFilter timeFilter = new ExploreTimeFilter
        {
            TimeFilterType = ReportTimeFilterType.Relative,
            RelativeValue = ReportTimeRelativeUnitType.OneHour,
            StartTime = DateTime.Now.AddHours(-1),
            EndTime = DateTime.Now
        };

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Loading happens here rather than in initialization, so the first search starts only
        /// after the dialog has rendered once. The parameter hides the field of the same name, and
        /// it is the field that is set to false here.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                this.firstRender = false;
                await SearchEvents();
                // Requests another render after the search. SearchEvents already renders in its
                // finally block, so this is a second pass.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Runs on first render, on Search and after Clear. It renders once with isLoading true so
        /// the spinner shows, then fetches, sorts and enriches the results. Any exception is logged
        /// and leaves an empty list. The finally block always clears isLoading and renders again.
        /// </summary>
        private async Task SearchEvents()
        {
            try
            {
                isLoading = true;
                await InvokeAsync(StateHasChanged);

                // The range is recomputed from the current time on every search, so repeating a
                // relative search moves the window forward.
                var (fromTime, toTime) = GetTimeRange();
                var events = await GetSystemEventsAsync(fromTime, toTime);


                // A null result and an empty result from the repository both go to the empty-list
                // branch.
                if (events != null && events.Any())
                {
                    // The sorted list is a new List, but it holds the same SystemEvent objects as
                    // events. Devices attached by PopulateDeviceInfoAsync below therefore appear
                    // in the grid rows too. The newest CreatedAt comes first.
                    searchResults = events.OrderByDescending(x => x.CreatedAt).ToList();
                    // Awaited before the finally render, so the grid's next render already has
                    // device data.
                    await PopulateDeviceInfoAsync(events);
                }
                else
                {
                    searchResults = new();
                }
            }
            catch (Exception ex)
            {
                // The only trace of the failure is this log entry; the user sees an empty grid.
                _logger.LogError(ex, "[EventSearchDialog] SearchEvents Exception: {Message}", ex.Message);
                searchResults = new();
            }
            finally
            {
                isLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Replaces the filter object with a fresh one-hour relative window rather than editing the
        /// old one, then searches at once. The new instance reaches FilterTimePicker on the next
        /// render through the cascading value.
        /// </summary>
        private async Task ClearFilters()
        {
            timeFilter = new ExploreTimeFilter
            {
                TimeFilterType = ReportTimeFilterType.Relative,
                RelativeValue = ReportTimeRelativeUnitType.OneHour,
                StartTime = DateTime.Now.AddHours(-1),
                EndTime = DateTime.Now
            };
            await SearchEvents();
        }

        private void Cancel()
        {
            MudDialog.Cancel();
        }

        /// <summary>
        /// Turns timeFilter into the range passed to the repository. Relative filters count back
        /// from the current local time and have no end bound (null). For example, at 14:00
        /// ThreeHour gives (11:00, null), and Month goes back one calendar month. Any unmatched
        /// relative value falls back to one hour. For absolute filters the stored StartTime is
        /// used, or one hour ago if it is null, and EndTime is passed through unchanged, null
        /// included.
        /// </summary>
        private (DateTime fromTime, DateTime? toTime) GetTimeRange()
        {
            var now = DateTime.Now;
            
            if (timeFilter.TimeFilterType == ReportTimeFilterType.Relative)
            {
                return timeFilter.RelativeValue switch
                {
                    ReportTimeRelativeUnitType.ThirtyMinute => (now.AddMinutes(-30), null),
                    ReportTimeRelativeUnitType.OneHour => (now.AddHours(-1), null),
                    ReportTimeRelativeUnitType.ThreeHour => (now.AddHours(-3), null),
                    ReportTimeRelativeUnitType.SixHour => (now.AddHours(-6), null),
                    ReportTimeRelativeUnitType.TwelveHour => (now.AddHours(-12), null),
                    ReportTimeRelativeUnitType.OneDay => (now.AddDays(-1), null),
                    ReportTimeRelativeUnitType.TwoDay => (now.AddDays(-2), null),
                    ReportTimeRelativeUnitType.SevenDay => (now.AddDays(-7), null),
                    ReportTimeRelativeUnitType.Month => (now.AddMonths(-1), null),
                    _ => (now.AddHours(-1), null)
                };
            }
            else
            {
                return (
                    timeFilter.StartTime ?? now.AddHours(-1),
                    timeFilter.EndTime
                );
            }
        }

        /// <summary>
        /// Chooses between the all-nodes query and the per-node query based on NodeUID. The
        /// optional toTime is forwarded unchanged.
        /// </summary>
        private async Task<List<SystemEvent>> GetSystemEventsAsync(DateTime fromTime, DateTime? toTime = null)
        {
            if (string.IsNullOrEmpty(NodeUID))
            {
                // Get all system events
                return await _systemEventRepository.GetAllSystemEvents(fromTime, toTime);
            }
            else
            {
                // Get events for specific node
                return await _systemEventRepository.GetSystemEvents(NodeUID, fromTime, toTime);
            }
        }

        /// <summary>
        /// Looks up each event's node in the device cache and stores the result on the event's
        /// device field. Each lookup is awaited before the next one starts. A lookup that throws
        /// ends the loop, and SearchEvents catches the exception. Events that share a node each
        /// make their own lookup.
        /// </summary>
        private async Task PopulateDeviceInfoAsync(List<SystemEvent> events)
        {
            foreach (var systemEvent in events)
            {
                var deviceInfo = await _vssService.QueryVSSDeviceFromCache(systemEvent.nodeUID);

                systemEvent.device = deviceInfo;
            }
        }

        /// <summary>
        /// Used by the Description column, which calls it twice per cell: once for the tooltip text
        /// and once for the visible text.
        /// </summary>
        public string GetDescription(SystemEvent notifyHistory)
        {
            return _reportService.GetDescription(notifyHistory);
        }

        /// <summary>
        /// Used by the Time column. The displayed value comes from the report service, while the
        /// column's Property binds CreatedAt.
        /// </summary>
        public DateTime GetEventTime(SystemEvent notifyHistory)
        {
            return _reportService.GetEventTime(notifyHistory);
        }

        /// <summary>
        /// Fills the two template slots of MudDialog: DialogContent holds the filters and results,
        /// and DialogActions holds the close button. The sequence numbers in each builder are fixed
        /// constants that Blazor uses to diff renders, so they must stay unique and unchanged
        /// within each builder lambda.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.AddAttribute(2, "DialogActions", (RenderFragment)BuildDialogActions);
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out two full-width grid items stacked vertically, with the filter panel above the
        /// results panel.
        /// </summary>
        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudContainer>(0);
            builder.AddComponentParameter(1, "MaxWidth", MaxWidth.False);
            builder.AddComponentParameter(2, "Class", "pa-0");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(containerBuilder =>
            {
                containerBuilder.OpenComponent<MudGrid>(0);
                containerBuilder.AddComponentParameter(1, "Spacing", 3);
                containerBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(gridBuilder =>
                {
                    gridBuilder.OpenComponent<MudItem>(0);
                    gridBuilder.AddComponentParameter(1, "xs", 12);
                    gridBuilder.AddAttribute(2, "ChildContent", (RenderFragment)BuildFilterPanel);
                    gridBuilder.CloseComponent();

                    gridBuilder.OpenComponent<MudItem>(3);
                    gridBuilder.AddComponentParameter(4, "xs", 12);
                    gridBuilder.AddAttribute(5, "ChildContent", (RenderFragment)BuildResultsPanel);
                    gridBuilder.CloseComponent();
                }));
                containerBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildFilterPanel(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Class", "pa-4");
            builder.AddComponentParameter(2, "Elevation", 1);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(paperBuilder =>
            {
                paperBuilder.OpenComponent<MudStack>(0);
                paperBuilder.AddComponentParameter(1, "Spacing", 3);
                paperBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(stackBuilder =>
                {
                    stackBuilder.OpenComponent<MudText>(0);
                    stackBuilder.AddComponentParameter(1, "Typo", Typo.h6);
                    stackBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "Search Filters")));
                    stackBuilder.CloseComponent();

                    stackBuilder.OpenComponent<MudGrid>(3);
                    stackBuilder.AddComponentParameter(4, "Spacing", 2);
                    stackBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(innerGridBuilder =>
                    {
                        innerGridBuilder.OpenComponent<MudItem>(0);
                        innerGridBuilder.AddComponentParameter(1, "xs", 12);
                        innerGridBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            // The time picker gets the current timeFilter instance as a cascading
                            // value rather than as a parameter, so it takes no explicit parameters
                            // here.
                            itemBuilder.OpenComponent<CascadingValue<ExploreTimeFilter>>(0);
                            itemBuilder.AddComponentParameter(1, "Value", timeFilter);
                            itemBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(valueBuilder =>
                            {
                                valueBuilder.OpenComponent<FilterTimePicker>(0);
                                valueBuilder.CloseComponent();
                            }));
                            itemBuilder.CloseComponent();
                        }));
                        innerGridBuilder.CloseComponent();
                    }));
                    stackBuilder.CloseComponent();

                    stackBuilder.OpenComponent<MudStack>(6);
                    stackBuilder.AddComponentParameter(7, "Row", true);
                    stackBuilder.AddComponentParameter(8, "Justify", (Justify?)Justify.SpaceBetween);
                    stackBuilder.AddComponentParameter(9, "AlignItems", (AlignItems?)AlignItems.Center);
                    stackBuilder.AddAttribute(10, "ChildContent", (RenderFragment)BuildActionRow);
                    stackBuilder.CloseComponent();
                }));
                paperBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The left side shows the result count and the right side holds the Search and Clear
        /// buttons. The count text is empty when searchResults has no items, so an empty search
        /// shows nothing rather than zero.
        /// </summary>
        private void BuildActionRow(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.caption);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(textBuilder =>
            {
                if (searchResults.Any())
                {
                    textBuilder.AddContent(0, "Found ");
                    textBuilder.AddContent(1, searchResults.Count);
                    textBuilder.AddContent(2, " event(s)");
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButtonGroup>(3);
            builder.AddComponentParameter(4, "Variant", Variant.Outlined);
            builder.AddComponentParameter(5, "Size", Size.Small);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(groupBuilder =>
            {
                groupBuilder.OpenComponent<MudButton>(0);
                groupBuilder.AddComponentParameter(1, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
                groupBuilder.AddComponentParameter(2, "Color", Color.Primary);
                // Calls SearchEvents directly, which uses the current timeFilter as it stands
                // without resetting it.
                groupBuilder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchEvents));
                // Shows a spinner on the button while a search is running.
                groupBuilder.AddComponentParameter(4, "Loading", isLoading);
                groupBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, "Search")));
                groupBuilder.CloseComponent();

                groupBuilder.OpenComponent<MudButton>(6);
                groupBuilder.AddComponentParameter(7, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
                groupBuilder.AddComponentParameter(8, "Color", Color.Secondary);
                groupBuilder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
                groupBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, "Clear")));
                groupBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Binds searchResults to the grid in memory, and the grid pages that list using the listed
        /// page sizes. The height is fixed and the header stays in place, so long pages scroll
        /// inside the grid.
        /// </summary>
        private void BuildResultsPanel(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Elevation", 1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(paperBuilder =>
            {
                paperBuilder.OpenComponent<MudDataGrid<SystemEvent>>(0);
                paperBuilder.AddComponentParameter(1, "Loading", isLoading);
                paperBuilder.AddComponentParameter(2, "Items", searchResults);
                paperBuilder.AddComponentParameter(3, "Dense", true);
                paperBuilder.AddComponentParameter(4, "Striped", true);
                paperBuilder.AddComponentParameter(5, "Hover", true);
                paperBuilder.AddComponentParameter(6, "FixedHeader", true);
                paperBuilder.AddComponentParameter(7, "Height", "400px");
                paperBuilder.AddComponentParameter(8, "Elevation", 0);
                paperBuilder.AddAttribute(9, "Columns", (RenderFragment)BuildColumns);
                paperBuilder.AddAttribute(10, "PagerContent", (RenderFragment)(pagerBuilder =>
                {
                    pagerBuilder.OpenComponent<MudDataGridPager<SystemEvent>>(0);
                    pagerBuilder.AddComponentParameter(1, "PageSizeOptions", new[] { 10, 25, 50, 100 });
                    pagerBuilder.CloseComponent();
                }));
                paperBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Defines four columns. Each Property expression binds its column to a SystemEvent member,
        /// and each CellTemplate replaces the default display of that value.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyColumn<SystemEvent, DateTime>>(0);
            builder.AddComponentParameter(1, "Property", (Expression<Func<SystemEvent, DateTime>>)(x => x.CreatedAt));
            builder.AddComponentParameter(2, "Title", "Time");
            builder.AddComponentParameter(3, "HeaderClass", "td-header");
            // Splits one event time into a date line and a time-of-day line. GetEventTime is
            // called twice per cell, once for each line.
            builder.AddComponentParameter(4, "CellTemplate", (RenderFragment<CellContext<SystemEvent>>)(context =>
                TwoLineCell(GetEventTime(context.Item).ToString("yyyy/MM/dd"), GetEventTime(context.Item).ToString("HH:mm:ss"))));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<SystemEvent, string>>(5);
            builder.AddComponentParameter(6, "Property", (Expression<Func<SystemEvent, string>>)(x => x.Type));
            builder.AddComponentParameter(7, "Title", "Status");
            builder.AddComponentParameter(8, "HeaderClass", "td-header");
            builder.AddComponentParameter(9, "CellTemplate", (RenderFragment<CellContext<SystemEvent>>)(context => cellBuilder =>
            {
                // Shows the Type string through the status tag component instead of as plain text.
                cellBuilder.OpenComponent<TagSystemEventStatus>(0);
                cellBuilder.AddComponentParameter(1, "Status", context.Item.Type);
                cellBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<SystemEvent, string>>(10);
            // The binding reads device.name for the column's property, or null when there is no
            // device. The cell template guards against a missing device with "Unknown Device" and "N/A".
            builder.AddComponentParameter(11, "Property", (Expression<Func<SystemEvent, string>>)(x => x.device != null ? x.device.name : null));
            builder.AddComponentParameter(12, "Title", "Device");
            builder.AddComponentParameter(13, "HeaderClass", "td-header");
            // Each fallback applies to its own field, so a device that has a name but no model
            // shows the name over N/A.
            builder.AddComponentParameter(14, "CellTemplate", (RenderFragment<CellContext<SystemEvent>>)(context =>
                TwoLineCell(context.Item.device?.name ?? "Unknown Device", context.Item.device?.model ?? "N/A")));
            builder.CloseComponent();

            // Binds the raw Content JObject, but the cell shows the report service's description
            // text instead.
            builder.OpenComponent<PropertyColumn<SystemEvent, JObject>>(15);
            builder.AddComponentParameter(16, "Property", (Expression<Func<SystemEvent, JObject>>)(x => x.Content));
            builder.AddComponentParameter(17, "Title", "Description");
            builder.AddComponentParameter(18, "HeaderClass", "td-header");
            builder.AddComponentParameter(19, "CellTemplate", (RenderFragment<CellContext<SystemEvent>>)(context => cellBuilder =>
            {
                cellBuilder.OpenComponent<MudTooltip>(0);
                cellBuilder.AddComponentParameter(1, "Text", GetDescription(context.Item));
                cellBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(tooltipBuilder =>
                {
                    tooltipBuilder.OpenComponent<MudText>(0);
                    tooltipBuilder.AddComponentParameter(1, "Typo", Typo.body2);
                    // Keeps each row on one line by cutting the text at 300px with an ellipsis.
                    // The tooltip shows the full description.
                    tooltipBuilder.AddComponentParameter(2, "Style", "overflow: hidden; text-overflow: ellipsis; white-space: nowrap; max-width: 300px;");
                    tooltipBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, GetDescription(context.Item))));
                    tooltipBuilder.CloseComponent();
                }));
                cellBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns a fragment that stacks a bold primary line above a smaller caption line. The
        /// Time and Device columns use it.
        /// </summary>
        private static RenderFragment TwoLineCell(string primary, string secondary) => builder =>
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Spacing", 0);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(stackBuilder =>
            {
                stackBuilder.OpenComponent<MudText>(0);
                stackBuilder.AddComponentParameter(1, "Typo", Typo.body2);
                stackBuilder.AddComponentParameter(2, "Style", "font-weight: 500;");
                stackBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, primary)));
                stackBuilder.CloseComponent();

                stackBuilder.OpenComponent<MudText>(4);
                stackBuilder.AddComponentParameter(5, "Typo", Typo.caption);
                stackBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, secondary)));
                stackBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// The only dialog action. It calls Cancel, which closes the dialog as cancelled rather
        /// than returning a result.
        /// </summary>
        private void BuildDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(0, "Close")));
            builder.CloseComponent();
        }
    }
}
