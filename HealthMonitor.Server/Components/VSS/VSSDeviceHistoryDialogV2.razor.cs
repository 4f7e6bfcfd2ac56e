/*
 * Shows one device and the stats fetched for it, keeps both current when refresh events arrive,
 * and lets the user switch to another device picked in a nested dialog. OnInitializedAsync loads
 * the first stats and subscribes to two service events. Device refresh events are debounced into
 * Refresh, which re-reads the device from cache. The device, stats and loading state are shared by
 * every handler, and ShouldRender compares them with snapshots to skip renders when nothing
 * changed. DisposeAsync stops the timer and detaches the handlers only if they were attached.
 */
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Timer = System.Timers.Timer;
using System.Collections.Generic;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Services;
using HealthMonitor.Server.Components.LocalSystem.Dialog; // VSSDeviceDialog

namespace HealthMonitor.Server.Components.VSS
{
    public partial class VSSDeviceHistoryDialogV2 : ComponentBase, IAsyncDisposable
    {
        // Add breadcrumb tree list and Color used by .razor
        [Parameter] public List<string> treeList { get; set; } = new();
        public Color Color = Color.Success;

        // Navigation
        [Inject] private NavigationManager _navigationManager { get; set; } = null!;

        /// <summary>
        /// Set only after both handlers are attached, so they are attached once and DisposeAsync
        /// detaches only what was attached.
        /// </summary>
        private bool _eventHasSubscribers = false;
        /// <summary>
        /// Makes DisposeAsync idempotent; a second call returns at once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Replaced on every refresh event, so only the last event in a 200 ms quiet window
        /// triggers a refresh.
        /// </summary>
        private Timer? _debounceTimer;
        private const int DebounceDelay = 200; // ms
        /// <summary>
        /// Snapshots of the last rendered state, read and updated only by ShouldRender.
        /// </summary>
        private VSSDevice? _previousVSSDevice;
        private DeviceExtendInfo? _previousRespStats;
        private DialogLoadingState _previousLoadingState = DialogLoadingState.Initializing;

        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; } = null!;

        [Inject] private ILogger<VSSDeviceHistoryDialogV2> _logger { get; set; } = null!;
        [Inject] private IVSSService vSSService { get; set; } = null!;
        [Inject] private INVRService nVRService { get; set; } = null!;
        [Inject] private IUIService uiService { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Parameter] public VSSDevice? vSSDevice { get; set; }
        public DeviceExtendInfo? respStats { get; set; }
        public MudPageContentNavigation? _contentNavigation;

        // Loading state management
        private DialogLoadingState _loadingState = DialogLoadingState.Initializing;

        /// <summary>
        /// True in Initializing or LoadingHeader, the states before the first render completes.
        /// </summary>
        private bool IsDialogLoading => _loadingState == DialogLoadingState.Initializing || _loadingState == DialogLoadingState.LoadingHeader;
        private bool IsContentLoading => _loadingState == DialogLoadingState.LoadingContent;

        private void Submit() => MudDialog?.Close(DialogResult.Ok(true));
        private void Cancel() => MudDialog?.Cancel();

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            
            // Returning here skips the subscriptions, so the flag stays false and DisposeAsync has
            // no handlers to detach.
            if (vSSDevice is null)
            {
                _logger.LogWarning("VSSDeviceHistoryDialogV2 initialized with null vSSDevice. Closing dialog.");
                Cancel();
                return;
            }

            if (!_eventHasSubscribers)
            {
                try
                {
                    // If GetStats throws, the subscription lines below are skipped and the flag
                    // stays false; OnAfterRenderAsync still moves the state to Ready.
                    _loadingState = DialogLoadingState.LoadingHeader;
                    
                    // Load initial stats
                    respStats = await vSSService.GetStats(vSSDevice);

                    // Subscribe to refresh events with debouncing
                    vSSService.AsyncLocalVSSRefreshRequested += DebouncedRefresh;
                    uiService.AsyncUIComponentRefreshRequested += RefreshFromComponent;
                    _eventHasSubscribers = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error initializing VSSDeviceHistoryDialogV2: {Message}", ex.Message);
                }
            }
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Changing the state before StateHasChanged makes ShouldRender's comparison pass,
                // so the Ready view is actually drawn.
                _loadingState = DialogLoadingState.Ready;
                StateHasChanged();
            }
            return Task.CompletedTask;
        }

        protected override bool ShouldRender()
        {
            // Check if loading state or device has changed
            bool shouldRender = _previousLoadingState != _loadingState ||
                                _previousVSSDevice?.nodeUID != vSSDevice?.nodeUID ||
                                _previousRespStats != respStats;

            if (shouldRender)
            {
                // Snapshots move only when a render happens, so the next call compares against
                // what is on screen.
                _previousLoadingState = _loadingState;
                _previousVSSDevice = vSSDevice;
                _previousRespStats = respStats;
            }

            return shouldRender;
        }

        // Debounced refresh
        private Task DebouncedRefresh()
        {
            // Stopping and disposing the old timer drops its pending refresh; events at 0, 100 and
            // 150 ms give one Refresh at about 350 ms.
            _debounceTimer?.Stop();
            _debounceTimer?.Dispose();

            _debounceTimer = new Timer(DebounceDelay);
            // Elapsed runs off the render thread, so InvokeAsync moves Refresh onto the
            // component's dispatcher before it touches state.
            _debounceTimer.Elapsed += async (sender, e) => await InvokeAsync(async () => await Refresh());
            // One-shot: the timer fires once and is replaced rather than reset on the next event.
            _debounceTimer.AutoReset = false;
            _debounceTimer.Start();

            return Task.CompletedTask;
        }

        private Task RefreshFromComponent()
        {
            _loadingState = DialogLoadingState.Ready;
            StateHasChanged();
            return Task.CompletedTask;
        }

        private async Task Refresh()
        {
            // Null check for vSSDevice
            if (vSSDevice is null)
            {
                return;
            }

            try
            {
                // Looks the device up again by nodeUID; a null result closes the dialog.
                var cached = await vSSService.QueryVSSDeviceFromCache(vSSDevice.nodeUID);
                if (cached != null)
                {
                    vSSDevice = cached;
                    respStats = await vSSService.GetStats(vSSDevice);
                    StateHasChanged();
                }
                else
                {
                    Cancel();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSDeviceHistoryDialogV2 Refresh exception: {Message}", ex.Message);
            }
        }

        // OpenDialog method with filter support
        private async Task OpenDialog(VSSDeviceType deviceType, DeviceFilterType filterType)
        {
            try
            {
                var options = new DialogOptions()
                {
                    CloseOnEscapeKey = true,
                    MaxWidth = MaxWidth.Medium,
                    FullWidth = true,
                    NoHeader = true,
                    CloseButton = true
                };

                // The current device goes to the picker as a filter, so the choices depend on the
                // device shown.
                var parameters = new DialogParameters<VSSDeviceDialog>
                {
                    { x => x.selectedDeviceType, deviceType },
                    { x => x.filterType, filterType },
                    { x => x.filterVSSDevice, vSSDevice }, // Pass current device for parent filtering
                    { x => x.noDialog, true}
                };

                var dialog = await DialogService.ShowAsync<VSSDeviceDialog>("Device Information", parameters, options);
                var result = await dialog.Result;

                // Only a non-canceled result whose Data is a VSSDevice switches the device; any
                // other result leaves the dialog unchanged.
                if (!result.Canceled)
                {
                    if (result.Data is VSSDevice pickedDevice)
                    {
                        // Update device and refresh content
                        _loadingState = DialogLoadingState.LoadingContent;
                        vSSDevice = pickedDevice;
                        StateHasChanged();

                        // Refresh stats
                        try
                        {
                            respStats = await vSSService.GetStats(vSSDevice);
                            await uiService.InvokeUIRefreshAsync();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error refreshing stats after device selection: {Message}", ex.Message);
                        }
                        finally
                        {
                            // Runs even when GetStats or the UI refresh throws, so the content
                            // loading state cannot stay stuck.
                            _loadingState = DialogLoadingState.Ready;
                            StateHasChanged();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSDeviceHistoryDialogV2 OpenDialog exception: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// The expression body must be a member access such as () =&gt; respStats.Field; any other
        /// body throws at the cast. Returns the Display attribute's Name, or the member name when
        /// the attribute or its Name is absent.
        /// </summary>
        private string GetDisplayName<T>(System.Linq.Expressions.Expression<Func<T>> expression)
        {
            var memberExpression = (System.Linq.Expressions.MemberExpression)expression.Body;
            var displayAttribute = memberExpression.Member
                .GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.DisplayAttribute), false)
                .FirstOrDefault() as System.ComponentModel.DataAnnotations.DisplayAttribute;
            return displayAttribute?.Name ?? memberExpression.Member.Name;
        }

        public async ValueTask DisposeAsync()
        {
            if (_disposed) return;
            _disposed = true;
            
            try
            {
                // Stopping the timer first prevents a debounced refresh from starting after the
                // handlers are removed.
                _debounceTimer?.Stop();
                _debounceTimer?.Dispose();
                
                if (_eventHasSubscribers)
                {
                    vSSService.AsyncLocalVSSRefreshRequested -= DebouncedRefresh;
                    uiService.AsyncUIComponentRefreshRequested -= RefreshFromComponent;
                    _eventHasSubscribers = false;
                }
                
                // Disposed only when set; a null field is skipped.
                if (_contentNavigation != null)
                {
                    await _contentNavigation.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSDeviceHistoryDialogV2 DisposeAsync exception: {Message}", ex.Message);
            }
        }
    }
}
