/*
 * Shows a time-ordered table of NVR health history records for the cascaded device, newest first,
 * with a dialog for one selected record. On initialization it loads every record from the last
 * startMinute minutes and subscribes to two service events. The DM list refresh event appends only
 * the single latest record. The UI refresh event reloads the whole time window. DisposeAsync
 * removes both subscriptions, using the same flag that guarded adding them.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Device.NVR;
using HealthMonitor.Shared.Service;
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Newtonsoft.Json;
using System.Net.Http.Json;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using static MudBlazor.CategoryTypes;

namespace HealthMonitor.DMServer.Components.Device
{
    public partial class DMNVRHealthInfoTableComponent : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<DMNVRHealthInfoTableComponent> _logger { get; set; }
        [CascadingParameter]
        public VSSDevice vSSDevice { get; set; }
        [Inject]
        private INVRHistoryRepository historyRepository { get; set; }
        [Inject]
        private IDMService dmService { get; set; }
        [Parameter]
        public bool enableDetail { get; set; } = false;
        [Inject]
        private IUIService uiService { get; set; }
        public List<NVRInfoHistory>? DeviceHistories { get; set; }

        private bool visible;
        private int rating;
        /// <summary>
        /// Guards against subscribing the handlers twice, and tells DisposeAsync whether there is
        /// anything to unsubscribe.
        /// </summary>
        public bool _eventHasSubscribers;
        private DialogOptions dialogOptions = new() { FullWidth = true, MaxWidth = MaxWidth.ExtraExtraLarge };
        
        /// <summary>
        /// Starts as an empty record so the dialog has something to bind to before any row is
        /// opened.
        /// </summary>
        public NVRInfoHistory selectedHistory { get; set; } = new NVRInfoHistory();

        /// <summary>
        /// Stores the clicked row and shows the dialog; Submit closes it again.
        /// </summary>
        private void OpenDialog(NVRInfoHistory vRInfoHistory)
        {
            selectedHistory = vRInfoHistory;
            visible = true;
        }

        private void Submit() => visible = false;


        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // Subscribing and the first load both happen only while no subscription exists, so
            // repeated initialization neither doubles the event handlers nor reloads the data.
            if (!_eventHasSubscribers)
            {
                dmService.AsyncLocalDMListRefreshRequested += Refresh;
                uiService.AsyncUIRefreshRequested += ClearAllandRefresh;
                _eventHasSubscribers = true;
                // Take Enough Data For Display 
                var searchTime = DateTime.Now.AddMinutes(-startMinute);
                var histories = await historyRepository.GetNVRHistoriesByTimeRange(vSSDevice, searchTime);
                this.DeviceHistories = histories;
                // Sorting by CreatedAt descending puts the most recent record at the top of the
                // table.
                this.DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }

        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {

            try
            {
                // After the first render, FirstRender is cleared and a re-render is queued, so
                // anything that depends on FirstRender is drawn again with the new value.
                if (firstRender)
                {
                    FirstRender = false;
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();

                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DMNVRHealthInfoTableComponent OnAfterRenderAsync Exception :" + e.Message);
            }
        }
        public async ValueTask DisposeAsync()
        {

            // Handlers come off only if OnInitializedAsync attached them; the flag is reset so a
            // second dispose does nothing.
            if (_eventHasSubscribers)
            {
                dmService.AsyncLocalDMListRefreshRequested -= Refresh;
                uiService.AsyncUIRefreshRequested -= ClearAllandRefresh;
                _eventHasSubscribers = false;
            }
            await Task.CompletedTask;
        }

        private async Task Refresh()
        {
            //更新事件
            try
            {
                // Fetches just one record, the latest, instead of reloading the whole window; the
                // list therefore grows by one for each event.
                var newHistories = await historyRepository.TakeNVRHistories(vSSDevice, 1);
                if (newHistories != null && newHistories.Count > 0)
                {
                    DeviceHistories.Add(newHistories.FirstOrDefault());
                    // Re-sorting after the append keeps newest-first order, whatever order the
                    // repository returned.
                    this.DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DMNVRHealthInfoTableComponent Refresh Exception :" + e.Message);
            }


        }

        /// <summary>
        /// Replaces the list with a fresh load of the same time window, which drops any records
        /// added by Refresh that are now older than startMinute.
        /// </summary>
        private async Task ClearAllandRefresh()
        {
            try
            {
                // Take Enough Data For Display 
                var searchTime = DateTime.Now.AddMinutes(-startMinute);
                var histories = await historyRepository.GetNVRHistoriesByTimeRange(vSSDevice, searchTime);
                this.DeviceHistories = histories;
                this.DeviceHistories = DeviceHistories.OrderByDescending(x => x.CreatedAt).ToList();
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "VSSServerDeviceTree Refresh Exception :" + e.Message);
            }
        }
        //格式化json字符串
        public static string JsonPrettify(string json)
        {
            // Copies the JSON token by token into an indented writer, so a compact string such as
            // {"a":1} comes back spread over several indented lines.
            using (var stringReader = new StringReader(json))
            using (var stringWriter = new StringWriter())
            {
                var jsonReader = new JsonTextReader(stringReader);
                var jsonWriter = new JsonTextWriter(stringWriter) { Formatting = Formatting.Indented };
                jsonWriter.WriteToken(jsonReader);
                return stringWriter.ToString();
            }
        }

        [Inject] private NavigationManager _navigationManager { get; set; }
        public bool FirstRender { get; set; } = true;
        /// <summary>
        /// Sets the width in minutes of the history window used by both the initial load and
        /// ClearAllandRefresh.
        /// </summary>
        public int startMinute { get; set; } = 60;
    }
}
