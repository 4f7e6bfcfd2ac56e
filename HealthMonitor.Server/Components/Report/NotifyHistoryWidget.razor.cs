/*
 * Shows a list of system events, either for one node (NodeUID) or for all nodes when NodeUID is
 * empty, and keeps that list current while the component is alive. LoadEventsAsync takes the
 * window from GetTimeRange, queries the repository, applies the type filter, sorts newest first
 * and fills in each event's device from the VSS cache. OnInitializedAsync subscribes to the
 * storage service's event-created notification, and each new event is merged into NotifyHistories
 * without duplicates. DisposeAsync removes that subscription. The first load runs after the first
 * render.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Composite;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Formats.Asn1;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using static System.Net.Mime.MediaTypeNames;

namespace HealthMonitor.Server.Components.Report
{
    public partial class NotifyHistoryWidget : IAsyncDisposable
    {
        [Inject] private ILogger<NotifyHistoryWidget> _logger { get; set; }
        [Inject] private HealthMonitor.LocalStorage.Repository.ISystemEventRepository _systemEventRepository { get; set; }
        [Inject] private HealthMonitor.LocalStorage.Service.IStorageService _storageService { get; set; }
        [Inject] private IConfigManager _configManager { get; set; }
        [Inject] private IReportService _reportService { get; set; }
        [Inject] private IVSSService _vssService { get; set; }
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }

        [Parameter] public string NodeUID { get; set; }
        /// <summary>
        /// When true, live notifications skip MatchesCurrentFilters, so new events are added
        /// whatever time range or type is selected.
        /// </summary>
        [Parameter] public bool IsWidget { get; set; } = true; // 預設為 true，不顯示搜尋按鈕

        /// <summary>
        /// Records whether the handler is attached, so it is added once and removed only if it was
        /// added.
        /// </summary>
        private bool _eventHasSubscribers = false;
        private bool isLoading = false;
        private bool isCardView = false;
        private bool showSearchPanel = false;
        public bool FirstRender { get; set; } = true;

        public List<HealthMonitor.LocalStorage.Models.SystemEvent> NotifyHistories { get; set; } = new();

        // Local UI state (these remain as UI concerns)
        private TimeRangeOption selectedTimeRange = new() { Value = TimeRange.LastHour, Label = "Last Hour" };
        /// <summary>
        /// Used only when the Custom range is selected; both start as dates at midnight, covering
        /// the last seven days up to today.
        /// </summary>
        private DateTime? fromDate = DateTime.Today.AddDays(-7);
        private DateTime? toDate = DateTime.Today;
        private string selectedEventType = "";
        private readonly List<TimeRangeOption> timeRangeOptions = new()
        {
            new TimeRangeOption { Value = TimeRange.LastHour, Label = "Last Hour" },
            new TimeRangeOption { Value = TimeRange.Last24Hours, Label = "Last 24 Hours" },
            new TimeRangeOption { Value = TimeRange.Last7Days, Label = "Last 7 Days" },
            new TimeRangeOption { Value = TimeRange.Last30Days, Label = "Last 30 Days" },
            new TimeRangeOption { Value = TimeRange.Custom, Label = "Custom Range" }
        };

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            if (!_eventHasSubscribers)
            {
                _eventHasSubscribers = true;
                _storageService.AsyncNotifySystemEventCreated += OnNotifyHistoryCreatedReceive;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // The component renders once with an empty list before the repository query runs;
                // later renders skip this block.
                if (firstRender)
                {
                    // ✅ 在組件渲染完成後載入初始數據
                    FirstRender = false;
                    await LoadEventsAsync();
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[NotifyHistoryWidget] OnAfterRenderAsync Exception: {Message}", ex.Message);
            }
        }

        #region Event Handlers

        private void ToggleSearchPanel()
        {
            showSearchPanel = !showSearchPanel;
        }

        private async Task OnTimeRangeChanged(TimeRangeOption newRange)
        {
            selectedTimeRange = newRange;
            // Choosing Custom does not reload right away; the query waits for SearchEvents so the
            // dates can be set first.
            if (newRange.Value != TimeRange.Custom)
            {
                await LoadEventsAsync();
            }
        }

        private async Task SearchEvents()
        {
            await LoadEventsAsync();
        }

        private async Task ClearFilters()
        {
            // The first option is Last Hour, the same as the initial selection, so this restores
            // the startup filters.
            selectedTimeRange = timeRangeOptions.First();
            fromDate = DateTime.Today.AddDays(-7);
            toDate = DateTime.Today;
            selectedEventType = "";
            await LoadEventsAsync();
        }

        private async Task RefreshEvents()
        {
            await LoadEventsAsync();
        }
        private async Task OpenSearchDialog()
        {
            var parameters = new DialogParameters()
            {
                ["NodeUID"] = NodeUID
            };

            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.Large,
                FullWidth = true,
                CloseOnEscapeKey = true
            };

            var dialog = await DialogService.ShowAsync<EventSearchDialog>("Event Search", parameters, options);
            // The result is awaited only to wait until the dialog closes; its value is not used.
            var result = await dialog.Result;

            // Refresh events when dialog is closed (it only ever closes as cancelled)
            await RefreshEvents();
        }

        #endregion

        #region Data Loading

        private async Task LoadEventsAsync()
        {
            try
            {
                // The loading flag is rendered before the query is awaited, and the finally block
                // clears it even if loading throws.
                isLoading = true;
                await InvokeAsync(StateHasChanged);

                var (fromTime, toTime) = GetTimeRange();
                var systemEvents = await GetSystemEventsAsync(fromTime, toTime);

                // A null or empty result falls through to the else branch, which leaves an empty
                // list.
                if (systemEvents is not null && systemEvents.Any())
                {
                    // Apply event type filter
                    if (!string.IsNullOrEmpty(selectedEventType))
                    {
                        // The match ignores case, and events whose Type is null are dropped.
                        systemEvents = systemEvents.Where(x => x.Type?.Equals(selectedEventType, StringComparison.OrdinalIgnoreCase) == true).ToList();
                    }

                    // ✅ NotifyHistory 不需要複雜的轉換，直接從 SystemEvent 映射
                    NotifyHistories = systemEvents.OrderByDescending(x => x.CreatedAt).ToList();

                    // ✅ 補充設備資訊
                    await PopulateDeviceInfoAsync(systemEvents);
                }
                else
                {
                    NotifyHistories = new List<HealthMonitor.LocalStorage.Models.SystemEvent>();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[NotifyHistoryWidget] LoadEventsAsync Exception: {Message}", ex.Message);
                NotifyHistories = new List<HealthMonitor.LocalStorage.Models.SystemEvent>();
            }
            finally
            {
                isLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Preset ranges return a null end, leaving the query open toward the present. For Custom,
        /// a toDate of some day at 00:00 becomes that day plus one day minus one second, i.e.
        /// 23:59:59, so the whole end day is included. A null fromDate falls back to seven days
        /// ago, and a null toDate leaves the end open.
        /// </summary>
        private (DateTime fromTime, DateTime? toTime) GetTimeRange()
        {
            var now = DateTime.Now;

            return selectedTimeRange.Value switch
            {
                TimeRange.LastHour => (now.AddHours(-1), null),
                TimeRange.Last24Hours => (now.AddDays(-1), null),
                TimeRange.Last7Days => (now.AddDays(-7), null),
                TimeRange.Last30Days => (now.AddDays(-30), null),
                TimeRange.Custom => (
                    fromDate ?? now.AddDays(-7),
                    toDate?.AddDays(1).AddSeconds(-1)
                ),
                _ => (now.AddHours(-1), null)
            };
        }

        private async Task<List<HealthMonitor.LocalStorage.Models.SystemEvent>> GetSystemEventsAsync(DateTime fromTime, DateTime? toTime = null)
        {
            // ✅ 只讀取 SystemEvent 資料表，不需要額外的 Content 查詢
            if (string.IsNullOrEmpty(NodeUID))
            {
                // An empty NodeUID means the widget is not tied to a node, so events for every
                // node are read.
                return await _systemEventRepository.GetAllSystemEvents(fromTime, toTime);
            }
            else
            {
                return await _systemEventRepository.GetSystemEvents(NodeUID!, fromTime, toTime);
            }
        }

        private async Task PopulateDeviceInfoAsync(List<HealthMonitor.LocalStorage.Models.SystemEvent> events)
        {
            // Each event triggers its own cache lookup, awaited one after another.
            foreach (var evt in events)
            {
                // 從內建 Cache 查找設備資訊
                evt.device = await _vssService.QueryVSSDeviceFromCache(evt.nodeUID);
            }
        }

        #endregion

        private async Task OnNotifyHistoryCreatedReceive(HealthMonitor.LocalStorage.Models.SystemEvent notifyHistory)
        {
            try
            {
                // Events for other nodes are ignored when NodeUID is set.
                if (!ShouldProcessEvent(notifyHistory))
                    return;

                // Events already in the list, matched by Id, are skipped so a repeated
                // notification does not add a duplicate.
                if (notifyHistory != null && !NotifyHistories.Any(x => x.Id == notifyHistory.Id))
                {
                    // Check if event matches current filter
                    if (IsWidget || MatchesCurrentFilters(notifyHistory))
                    {
                        // The device is looked up before the switch to the renderer's context, so
                        // the UI update itself does not await.
                        notifyHistory!.device = await _vssService.QueryVSSDeviceFromCache(notifyHistory.nodeUID);
                        await InvokeAsync(() =>
                        {
                            // The Id is checked again because the list may have gained this event
                            // during the device lookup await.
                            if (NotifyHistories.Any(x => x.Id == notifyHistory.Id))
                                return;

                            // 重新排序並更新UI
                            NotifyHistories = NotifyHistories.Append(notifyHistory).OrderByDescending(x => x.CreatedAt).ToList();
                            StateHasChanged();
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[NotifyHistoryWidget] OnNotifyHistoryCreatedReceive Exception: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// With NodeUID set, a null event returns false; with it empty, null passes here and is
        /// stopped by the null check in the caller.
        /// </summary>
        private bool ShouldProcessEvent(HealthMonitor.LocalStorage.Models.SystemEvent notifyHistory)
        {
            // 如果沒有指定 NodeUID，處理所有事件
            if (string.IsNullOrEmpty(NodeUID))
                return true;

            // 如果是指定節點的事件，則處理
            return notifyHistory?.nodeUID == NodeUID;
        }

        /// <summary>
        /// The window is computed from the current time on each call, so preset ranges slide
        /// forward. Event time comes from the report service rather than from the repository query.
        /// </summary>
        private bool MatchesCurrentFilters(HealthMonitor.LocalStorage.Models.SystemEvent evt)
        {
            var (fromTime, toTime) = GetTimeRange();
            var eventTime = GetEventTime(evt);

            // Check time range
            if (eventTime < fromTime || (toTime.HasValue && eventTime > toTime.Value))
                return false;

            // Check event type filter
            if (!string.IsNullOrEmpty(selectedEventType))
            {
                // Unlike the load filter, an event whose Type is null passes this check, because
                // null == false is false.
                if (evt.Type?.Equals(selectedEventType, StringComparison.OrdinalIgnoreCase) == false)
                    return false;
            }

            return true;
        }

        #region Helper Methods - 委託給服務層

        #region Helper Methods - 委託給服務層

        /// <summary>
        /// Passes the event to the report service, which builds the description text.
        /// </summary>
        public string GetDescription(HealthMonitor.LocalStorage.Models.SystemEvent notifyHistory)
        {
            // ✅ 改為從 SystemEvent 讀取真實資料庫欄位資料
            return _reportService.GetDescription(notifyHistory);
        }

        /// <summary>
        /// Passes the event to the report service; MatchesCurrentFilters compares this time against
        /// the selected range.
        /// </summary>
        public DateTime GetEventTime(HealthMonitor.LocalStorage.Models.SystemEvent notifyHistory)
        {
            // ✅ 改為從 SystemEvent 讀取時間資料
            return _reportService.GetEventTime(notifyHistory);
        }

        #endregion

        #endregion

        public string GetGroupClass(GroupDefinition<HealthMonitor.LocalStorage.Models.SystemEvent> groupDefinition)
        {
            // Every group gets the same CSS class; the group definition is not read.
            return $"group-header-custom";
        }

        #region Dispose

        public async ValueTask DisposeAsync()
        {
            if (_eventHasSubscribers)
            {
                _eventHasSubscribers = false;
                // The handler is removed so the storage service stops calling into a disposed
                // component.
                _storageService.AsyncNotifySystemEventCreated -= OnNotifyHistoryCreatedReceive;
            }
            await Task.CompletedTask;
        }

        #endregion
    }
}
