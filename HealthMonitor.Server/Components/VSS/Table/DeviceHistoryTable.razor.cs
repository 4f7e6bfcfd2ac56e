/*
 * Blazor table of one device's history rows, with the device arriving as a cascading VSSDevice.
 * Initialization subscribes once, guarded by _eventHasSubscribers, and loads the last startMinute
 * minutes through ClearAllandRefresh. On each local VSS event, Refresh adds only the newest row,
 * while a UI refresh event or a change of device reloads the whole range. Disposal removes both
 * subscriptions.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Shared.Service;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.AspNetCore.Components;

namespace HealthMonitor.Server.Components.VSS.Table
{
    /// <summary>
    /// The status history of the cascaded device over the last hour, newest first; a VSS pass
    /// appends its new row and a UI refresh reloads the hour.
    /// </summary>
    public partial class DeviceHistoryTable : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<DeviceHistoryTable> _logger { get; set; }
        [CascadingParameter] public VSSDevice vSSDevice { get; set; }
        [Inject] private IDeviceHistoryRepository historyRepository { get; set; }
        [Inject] private IVSSService vSSService { get; set; }
        [Inject] private IUIService uiService { get; set; }
        public bool _eventHasSubscribers = false;
        public bool FirstRender { get; set; } = true;
        public List<DeviceHistory> DeviceHistories { get; set; } = new List<DeviceHistory>();
        /// <summary>
        /// Width of the reload window in minutes, counted back from local time.
        /// </summary>
        public int startMinute { get; set; } = 60;
        /// <summary>
        /// nodeUID of the device whose rows are shown, compared on each parameter set.
        /// </summary>
        private string _loadedUID;

        protected async override Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            if (!_eventHasSubscribers)
            {
                vSSService.AsyncLocalVSSRefreshRequested += Refresh;
                uiService.AsyncUIRefreshRequested += ClearAllandRefresh;
                _eventHasSubscribers = true;
                await ClearAllandRefresh();
            }
        }

        /// <summary>
        /// A device picked from the dialog's counters cascades here only after the dialog's UI
        /// refresh has run (on the old device), so a new device is loaded here.
        /// </summary>
        protected async override Task OnParametersSetAsync()
        {
            // On the first parameter set this runs after initialization has already loaded the
            // same device, so the matching nodeUID prevents a second load.
            if (_eventHasSubscribers && vSSDevice?.nodeUID != _loadedUID)
                await ClearAllandRefresh();
        }

        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                FirstRender = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task Refresh()
        {
            try
            {
                // Takes only the newest row of the device.
                var newStatus = await historyRepository.TakeDeviceHistories(device: vSSDevice, count: 1);
                // Example: with rows of Ids 5 and 4 shown and a newest row of Id 6, the list
                // becomes 6, 5, 4; a newest Id still 5 changes nothing. Rows older than the hour
                // stay until the next full reload.
                if (newStatus.Any() && !DeviceHistories.Any(x => x.Id == newStatus[0].Id))
                {
                    DeviceHistories = DeviceHistories.Append(newStatus[0]).OrderByDescending(x => x.CreatedAt).ToList();
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeviceHistoryTable Refresh Exception :" + ex.Message);
            }
        }

        private async Task ClearAllandRefresh()
        {
            try
            {
                // Recorded before the query, so it names the requested device even when the load
                // fails.
                _loadedUID = vSSDevice?.nodeUID;
                // Example: with startMinute 60 at 14:30 local time, the range starts at 13:30.
                var historyList = await historyRepository.GetDeviceHistoriesByTimeRange(device: vSSDevice, startTime: DateTime.Now.AddMinutes(-startMinute));
                DeviceHistories = historyList.OrderByDescending(x => x.CreatedAt).ToList();
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DeviceHistoryTable ClearAllandRefresh Exception :" + ex.Message);
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (_eventHasSubscribers)
            {
                vSSService.AsyncLocalVSSRefreshRequested -= Refresh;
                uiService.AsyncUIRefreshRequested -= ClearAllandRefresh;
                _eventHasSubscribers = false;
            }
            await Task.CompletedTask;
        }
    }
}
