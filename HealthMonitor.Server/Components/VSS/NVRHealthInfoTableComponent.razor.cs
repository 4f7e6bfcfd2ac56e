/*
 * Blazor component that lists health-history records for the cascaded device, newest first,
 * covering the last startMinute minutes. On first initialisation it subscribes to two service
 * events and loads that window from the history repository. The local refresh event appends only
 * the latest record, while the UI refresh event and a change of device reload the whole window. A
 * dialog shows the record picked in OpenDialog until Submit closes it. DisposeAsync removes the
 * same handlers, guarded by the flag that keeps initialisation from subscribing twice.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Components.VSS
{
    public partial class NVRHealthInfoTableComponent : ComponentBase, IAsyncDisposable
    {
        bool visible;
        private DialogOptions dialogOptions = new DialogOptions { FullWidth = true,  MaxWidth = MaxWidth.Medium  };
        private int rating;
        public NVRInfoHistory selectedHistory { get; set; } = new NVRInfoHistory();
        [Inject] private ILogger<NVRHealthInfoTableComponent> _logger { get; set; }
        [CascadingParameter] public VSSDevice vSSDevice { get; set; }
        [Inject] private INVRHistoryRepository historyRepository { get; set; }
        [Inject] private IVSSService vSSService { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }
        [Parameter] public bool enableDetail { get; set; }
        [Inject] private IUIService uiService { get; set; }
        /// <summary>
        /// Set once the handlers are attached, so initialisation subscribes and loads only once,
        /// and DisposeAsync only detaches handlers that were attached.
        /// </summary>
        public bool _eventHasSubscribers = false;
        public bool FirstRender { get; set; } = true;
        public List<NVRInfoHistory> DeviceHistories { get; set; }
        /// <summary>
        /// Length of the loaded window in minutes; with 60, a load at 10:30 asks for records from
        /// 09:30 onward.
        /// </summary>
        public int startMinute { get; set; } = 60;
        private void OpenDialog(NVRInfoHistory vRInfoHistory)
        {
            selectedHistory = vRInfoHistory;
            visible = true;
        }

        private void Submit()
        {
            visible = false;
        }

        protected async override Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            if (!_eventHasSubscribers)
            {
                if (vSSService != null)
                    vSSService.AsyncLocalVSSRefreshRequested += Refresh;
                // Reloading the full window on a UI refresh rebuilds the list rather than adding
                // to it.
                uiService!.AsyncUIRefreshRequested += ClearAllandRefresh;
                _eventHasSubscribers = true;
                var starttime = DateTime.Now.AddMinutes(-startMinute);
                var historyList = await historyRepository.GetNVRHistoriesByTimeRange(device:vSSDevice, startTime: starttime);
                DeviceHistories = historyList;
                // Sorting on CreatedAt descending puts the newest record in the first row.
                DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();
                await InvokeAsync(() => StateHasChanged());
                
            }
        }
        /// <summary>
        /// A device picked in the dialog arrives after the dialog's UI refresh, so the rows are
        /// reloaded when the device changes.
        /// </summary>
        protected async override Task OnParametersSetAsync()
        {
            // _loadedUID is still null on the first call, so the first parameter set only records
            // the UID; a later change, say from "A" to "B", reloads the rows for the new device.
            if (_loadedUID != null && vSSDevice?.nodeUID != _loadedUID)
                await ClearAllandRefresh();
            _loadedUID = vSSDevice?.nodeUID;
        }
        private string _loadedUID;

        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // Clearing this flag and re-rendering lets the markup treat the first render
                    // differently from later ones.
                    FirstRender = false;
                    await InvokeAsync(() => StateHasChanged());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "NVRHealthInfoTableComponent OnAfterRenderAsync Exception :" + ex.Message);
            }
        }
        public async ValueTask DisposeAsync()
        {
            if (_eventHasSubscribers)
            {
                if (vSSService != null)
                    vSSService.AsyncLocalVSSRefreshRequested -= Refresh;
                uiService!.AsyncUIRefreshRequested -= ClearAllandRefresh;
                _eventHasSubscribers = false;
            }
            await Task.CompletedTask;
        }

        private async Task Refresh()
        {
            try
            {
                // Only the single most recent record is fetched; it is appended without removing
                // records older than the window, so the list keeps growing until a full reload
                // replaces it.
                var NewdeviceStatus = await historyRepository.TakeNVRHistories(device: vSSDevice, count: 1);
                if (NewdeviceStatus != null && NewdeviceStatus.Count > 0)
                {
                    DeviceHistories.Add(NewdeviceStatus.FirstOrDefault());
                    // Re-sorting places the appended record by its CreatedAt, keeping newest-first
                    // order.
                    DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();
                    await InvokeAsync(() => StateHasChanged());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "NVRHealthInfoTableComponent Refresh Exception :" + ex.Message);
            }

        }

        private async Task ClearAllandRefresh()
        {
            try
            {
                // The window start is taken from the current time on each call, so every reload
                // moves the window forward.
                var starttime = DateTime.Now.AddMinutes(-startMinute);
                var historyList = await historyRepository.GetNVRHistoriesByTimeRange(device: vSSDevice, startTime: starttime);
                DeviceHistories = historyList;
                DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();
                await InvokeAsync(() => StateHasChanged());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSServerDeviceTree Refresh Exception :" + ex.Message);
            }
        }
        /// <summary>
        /// Static helper the markup can call to show record JSON indented.
        /// </summary>
        public static string JsonPrettify(string json)
        {
            using (var stringReader = new StringReader(json))
            using (var stringWriter = new StringWriter())
            {
                var jsonReader = new JsonTextReader(stringReader);
                var jsonWriter = new JsonTextWriter(stringWriter) { Formatting = Newtonsoft.Json.Formatting.Indented };
                // WriteToken copies the reader's token together with any nested tokens, so one
                // top-level JSON value is written back out with indentation.
                jsonWriter.WriteToken(jsonReader);
                return stringWriter.ToString();
            }
        }


    }
}
