/*
 * Code-behind for a Blazor component that shows one row of local system status. On initialization
 * it takes the refresh delay from configuration when none was passed, seeds a single
 * SystemOverviewData row and fills it through Refresh. It then subscribes Refresh to the
 * performance service's refresh event, and disposal removes that handler. Helper members turn
 * usage above 90 into error colors and CSS classes, and format time since boot.
 */
using Microsoft.AspNetCore.Components;
using HealthMonitor.Shared;
using HealthMonitor.Shared.Service;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components.Rendering;
using HealthMonitor.Shared.Dto.SystemInfo;
using MudBlazor;
using HealthMonitor.Shared.Utils;
using HealthMonitor.Server.Configuration;

namespace HealthMonitor.Server.Components.LocalSystem
{
    public partial class SystemOverview : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Guards the event subscription: set after subscribing in initialization and cleared on
        /// disposal, so the handler is added once and removed once.
        /// </summary>
        public bool _eventHasSubscribers = false;

        [Inject] private ILogger<SystemOverview> _logger { get; set; }
        [Inject] private IPerformanceService performanceService { get; set; }
        [Parameter] public int delaySec { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }
        [Inject] private IConfigManager configManager { get; set; }

        public bool FirstRender { get; set; } = true;


        private CancellationTokenSource _cts = new();
        public List<SystemOverviewData> systemOverviews = new();


        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            if (_eventHasSubscribers == false)
            {
                if (delaySec == 0)
                {
                    delaySec = configManager.OverviewRefreshRateSec;
                }
                // Refresh writes into the first list entry, so this row must exist before the
                // first call; without it the write throws and Refresh only logs the error.
                systemOverviews.Add(new SystemOverviewData());
                await Refresh();
                // Subscribed after the initial load, so each later event raise refetches all four
                // statuses into the same row.
                performanceService.AsyncSystemRefreshRequested += Refresh;
                _eventHasSubscribers = true;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    FirstRender = false;
                    // Forces one extra render after the first so that markup reading FirstRender
                    // sees false.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SystemOverview OnAfterRenderAsync Exception :{ex.Message}");
            }
        }

        public async Task Refresh()
        {
            try
            {
                // The four fetches run one after another; if one throws, the earlier fields keep
                // their new values, the later ones stay stale, and no re-render happens.
                systemOverviews.FirstOrDefault().cPUStatus = await performanceService.GetLocalCPUStatus();
                systemOverviews.FirstOrDefault().memoryStatus = await performanceService.GetLocalMemoryStatus();
                systemOverviews.FirstOrDefault().operatingSystemStatus = await performanceService.GetOperatingSystemStatusByOverview();
                systemOverviews.FirstOrDefault().sessionStatus = await performanceService.GetSessionStatus();

                // Marshals the render request onto the component's dispatcher, since the service
                // event may be raised from another context.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SystemOverview Refresh Exception :{ex.Message}");
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                _logger.LogWarning("SystemOverview DisposeAsync");

                if (_eventHasSubscribers == true)
                {
                    performanceService.AsyncSystemRefreshRequested -= Refresh;
                    _eventHasSubscribers = false;
                }
                _cts?.Cancel();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SystemOverview DisposeAsync Exception :{ex.Message}");
            }
        }

        /// <summary>
        /// Exactly 90 counts as healthy; NaN also returns Success, because NaN &gt; 90 is false.
        /// </summary>
        public Color getColor(double value)
        {
            if (!(value > 90))
            {
                return Color.Success;
            }
            else
            {
                return Color.Error;
            }
        }


        /// <summary>
        /// Same strict above-90 threshold as getColor, applied to memory usage percent; the CPU
        /// version below checks cPUStatus.Value.
        /// </summary>
        public Func<SystemOverviewData, string> _cellMemoryClassFunc =
        ns => ns.memoryStatus.UsagePercentValue > 90 ? "status-cell-value unhealth-status" : "status-cell-value health-status";


        public Func<SystemOverviewData, string> _cellCPUClassFunc =
        ns => ns.cPUStatus.Value > 90 ? "status-cell-value unhealth-status" : "status-cell-value health-status";

        public string showBootupTime(DateTime dateTime)
        {
            // Elapsed local time since the given moment; for example, 1 day, 2 hours and 5 minutes
            // formats as "1 days 2 hours 5 minutes". A future dateTime gives a negative span, so
            // every branch fails and the result is "Less than a minute".
            var duration = DateTime.Now - dateTime;

            if (duration.Days > 0)
            {
                return $"{duration.Days} days {duration.Hours} hours {duration.Minutes} minutes";
            }
            else if (duration.Hours > 0)
            {
                return $"{duration.Hours} hours {duration.Minutes} minutes";
            }
            else if (duration.Minutes > 0)
            {
                return $"{duration.Minutes} minutes";
            }
            else
            {
                return "Less than a minute";
            }
        }
    }
}
