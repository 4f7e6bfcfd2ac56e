/*
 * Shows server and camera counts for the local VSS device in two MudBlazor statistics cards, and
 * opens a filtered device dialog when a count is clicked. On initialization it subscribes to two
 * service refresh events and loads the device tree and stats once. Each event restarts a 300 ms
 * one-shot timer; when it fires, the component reloads the same data on its dispatcher and asks
 * for a render. ShouldRender lets a render through only when the loading flag or the stats object
 * has changed since the last accepted render. DisposeAsync stops the timer and removes the event
 * handlers.
 */
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Components.Composite;
using HealthMonitor.Server.Components.LocalSystem.Dialog;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Services;
using MudBlazor;

namespace HealthMonitor.Server.Components.VSS;


/// <summary>
/// VSSOverView component for the VSS Product, displaying a MudGrid containing two DeviceStatisticsCard components
/// for the Server and Camera devices respectively. Inherits from ComponentBase.
/// </summary>
public class VSSOverViewV2 : ComponentBase, IAsyncDisposable
{
    #region Private Fields

    [Inject] ILogger<VSSOverViewV2> _logger { get; set; }
    [Inject] IConfigManager configManager { get; set; }
    [Inject] IVSSService vSSService { get; set; }
    [Inject] IDialogService DialogService { get; set; }
    [Inject] IUIService uiService { get; set; }
    [Inject] private NavigationManager _navigationManager { get; set; } = null!;
    /// <summary>
    /// Starts true to match the initial IsLoading. Blazor does not consult ShouldRender for the
    /// first render, so the first real comparison happens after OnAfterRenderAsync sets IsLoading
    /// to false.
    /// </summary>
    private bool _previousIsLoading = true;
    /// <summary>
    /// Ensures the handlers are attached once per instance. DisposeAsync uses it to detach only
    /// what was attached.
    /// </summary>
    private bool _eventHasSubscribers = false;

    // Debounce logic fields
    private System.Timers.Timer _debounceTimer;
    /// <summary>
    /// Every event restarts this quiet period. For example, events at 0, 100 and 250 ms produce a
    /// single refresh at about 550 ms.
    /// </summary>
    private const int DebounceDelay = 300; // ms

    // Only Render if the DeviceExtendInfo has changed
    private DeviceExtendInfo _previousRespStats;


    #endregion Private Fields

    #region Public Properties
    public HMdeviceTreeResp hMdeviceTreeResp { get; set; }

    public VSSDevice localVSS { get; set; }


    public List<string> treeList { get; set; } = new List<string>();

    /// <summary>
    /// Checked with != against the last rendered value in ShouldRender. A new value must be
    /// assigned here for the cards to re-render.
    /// </summary>
    public DeviceExtendInfo respStats { get; set; }




    /// <summary>
    /// Passed to both cards and set to false after the first render.
    /// </summary>
    private bool IsLoading { get; set; } = true;

    #endregion Public Properties
    #region Protected Methods

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Handlers are attached before LoadData, so refresh events raised during the initial load
        // still reach the debounce.
        if (!_eventHasSubscribers)
        {
            vSSService.AsyncLocalVSSRefreshRequested += DebouncedRefresh;
            uiService.AsyncUIRefreshRequested += DebouncedRefresh;
            _eventHasSubscribers = true;
            await LoadData();
        }
    }


    #endregion Protected Methods

    #region Lifecycle Methods

    /// <summary>
    /// After the first render it clears the loading flag. ShouldRender then sees IsLoading differ
    /// from _previousIsLoading (true) and allows the re-render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                IsLoading = false;
                await InvokeAsync(() => StateHasChanged());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSOverViewV2 OnAfterRenderAsync Exception: {Message}", ex.Message);
        }
    }

    protected override bool ShouldRender()
    {
        // Example: previous (true, null) and current (false, null) render and record false. A
        // later call with the same stats object and false returns false until respStats is
        // replaced.
        var shouldRender = _previousIsLoading != IsLoading || _previousRespStats != respStats;

        if (shouldRender)
        {
            _previousIsLoading = IsLoading; // Update the tracked state
            _previousRespStats = respStats;
        }
        return shouldRender;
    }

    #endregion Lifecycle Methods

    #region Rendering

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor's diff can match each frame across
    /// renders. New frames need unused numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.False);
        builder.AddComponentParameter(2, "Class", "pa-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(containerBuilder =>
        {
            containerBuilder.OpenComponent<MudGrid>(4);
            containerBuilder.AddComponentParameter(5, "Spacing", 3);
            containerBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                // Server statistics
                gridBuilder.OpenComponent<MudItem>(7);
                gridBuilder.AddComponentParameter(8, "xs", 12);
                gridBuilder.AddComponentParameter(9, "md", 6);
                gridBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<DeviceStatisticsCard>(11);
                    itemBuilder.AddComponentParameter(12, "Title", "Server");
                    // While respStats is null, every count shows 0.
                    itemBuilder.AddComponentParameter(13, "TotalCount", respStats?.serverCount ?? 0);
                    itemBuilder.AddComponentParameter(14, "OnlineCount", respStats?.connectedServerCount ?? 0);
                    itemBuilder.AddComponentParameter(15, "OfflineCount", respStats?.disconnectedServerCount ?? 0);
                    // The server card has no recording count, so that section is hidden and no
                    // OnRecordingClick is supplied.
                    itemBuilder.AddComponentParameter(16, "ShowRecording", false);
                    itemBuilder.AddComponentParameter(17, "IsLoading", IsLoading);
                    // Each callback captures its own device type and filter, and all of them route
                    // to OpenDialog.
                    itemBuilder.AddComponentParameter(18, "OnTotalClick",
                        EventCallback.Factory.Create(this, () => OpenDialog(VSSDeviceType.Server, DeviceFilterType.All)));
                    itemBuilder.AddComponentParameter(19, "OnOnlineClick",
                        EventCallback.Factory.Create(this, () => OpenDialog(VSSDeviceType.Server, DeviceFilterType.Online)));
                    itemBuilder.AddComponentParameter(20, "OnOfflineClick",
                        EventCallback.Factory.Create(this, () => OpenDialog(VSSDeviceType.Server, DeviceFilterType.Offline)));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();

                // Camera statistics
                gridBuilder.OpenComponent<MudItem>(22);
                gridBuilder.AddComponentParameter(23, "xs", 12);
                gridBuilder.AddComponentParameter(24, "md", 6);
                gridBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<DeviceStatisticsCard>(26);
                    itemBuilder.AddComponentParameter(27, "Title", "Camera");
                    itemBuilder.AddComponentParameter(28, "TotalCount", respStats?.deviceCount ?? 0);
                    itemBuilder.AddComponentParameter(29, "OnlineCount", respStats?.connectedDeviceCount ?? 0);
                    itemBuilder.AddComponentParameter(30, "OfflineCount", respStats?.disconnectedDeviceCount ?? 0);
                    // Only the camera card shows and links a recording count.
                    itemBuilder.AddComponentParameter(31, "RecordingCount", respStats?.recordingDeviceCount ?? 0);
                    itemBuilder.AddComponentParameter(32, "ShowRecording", true);
                    itemBuilder.AddComponentParameter(33, "IsLoading", IsLoading);
                    itemBuilder.AddComponentParameter(34, "OnTotalClick",
                        EventCallback.Factory.Create(this, () => OpenDialog(VSSDeviceType.Camera, DeviceFilterType.All)));
                    itemBuilder.AddComponentParameter(35, "OnOnlineClick",
                        EventCallback.Factory.Create(this, () => OpenDialog(VSSDeviceType.Camera, DeviceFilterType.Online)));
                    itemBuilder.AddComponentParameter(36, "OnOfflineClick",
                        EventCallback.Factory.Create(this, () => OpenDialog(VSSDeviceType.Camera, DeviceFilterType.Offline)));
                    itemBuilder.AddComponentParameter(37, "OnRecordingClick",
                        EventCallback.Factory.Create(this, () => OpenDialog(VSSDeviceType.Camera, DeviceFilterType.Recording)));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion Rendering

    #region Public Methods

    /// <summary>
    /// Refresh the VSSOverViewV2 component
    /// </summary>
    /// <returns></returns>
    private Task DebouncedRefresh()
    {
        // Reset the timer
        _debounceTimer?.Stop();
        // Disposing the previous timer stops its pending Elapsed from firing, which is what turns
        // a burst of events into one refresh.
        _debounceTimer?.Dispose();
        _debounceTimer = new System.Timers.Timer(DebounceDelay);
        // Elapsed runs on a thread-pool thread, so InvokeAsync moves Refresh onto the component's
        // synchronization context before it touches state or renders.
        _debounceTimer.Elapsed += async (sender, e) => await InvokeAsync(async () => { await Refresh(); });
        // One-shot: the timer fires once per reset instead of repeating every 300 ms.
        _debounceTimer.AutoReset = false;
        _debounceTimer.Start();
        // Returns at once, so whoever raised the event does not wait for the reload.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike Refresh, this does not call StateHasChanged, because Blazor renders when
    /// OnInitializedAsync completes. Any exception, including a null tree response, is logged and
    /// leaves the earlier values in place.
    /// </summary>
    private async Task LoadData()
    {
        try
        {
            hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
            // The list holds only the root node's name.
            treeList = new List<string>
                {
                    hMdeviceTreeResp.name
                };
            // Copies the root node's fields into a VSSDevice, which is the argument GetStats
            // takes.
            localVSS = new VSSDevice()
            {
                port = hMdeviceTreeResp.port,
                nodeUID = hMdeviceTreeResp.nodeUID,
                version = hMdeviceTreeResp.version,
                model = hMdeviceTreeResp.model,
                name = hMdeviceTreeResp.name,
                connected = hMdeviceTreeResp.connected,
                ip = hMdeviceTreeResp.ip,
                children = hMdeviceTreeResp.children
            };
            // Assigning a new result here is what lets ShouldRender detect the change.
            respStats = await vSSService.GetStats(localVSS);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSOverViewV2 LoadData Exception: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Runs from the debounce timer outside the component lifecycle. It repeats LoadData's steps
    /// and then requests a render itself.
    /// </summary>
    private async Task Refresh()
    {
        try
        {
            hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
            treeList = new List<string>
                {
                    hMdeviceTreeResp.name
                };
            localVSS = new VSSDevice()
            {
                port = hMdeviceTreeResp.port,
                nodeUID = hMdeviceTreeResp.nodeUID,
                version = hMdeviceTreeResp.version,
                model = hMdeviceTreeResp.model,
                name = hMdeviceTreeResp.name,
                connected = hMdeviceTreeResp.connected,
                ip = hMdeviceTreeResp.ip,
                children = hMdeviceTreeResp.children
            };
            respStats = await vSSService.GetStats(localVSS);
            // If the stats object is the same as the last rendered one, ShouldRender still blocks
            // this render.
            await InvokeAsync(() => StateHasChanged());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSOverViewV2 Refresh Exception: {Message}", ex.Message);
        }
    }


    /// <summary>
    /// CallBack function for OnTotalClick, OnOnlineClick, OnOfflineClick and OnRecordingClick
    /// </summary>
    /// <param name="deviceType"></param>
    /// <param name="filterType"></param>
    /// <returns></returns>
    private async Task OpenDialog(VSSDeviceType deviceType, DeviceFilterType filterType)
    {

        // A large, full-width dialog with no header that closes on Escape.
        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true,
            NoHeader = true,
            CloseButton = true,
        };

        // The card's device type and filter go to VSSDeviceDialog, and noDialog is set to false.
        var parameters = new DialogParameters<VSSDeviceDialog>
        {
            { x => x.selectedDeviceType, deviceType },
            { x => x.filterType , filterType },
            { x => x.noDialog , false }
        };

        // Only showing the dialog is awaited. The returned reference is not used, so the dialog's
        // result is ignored.
        var dialog = await DialogService.ShowAsync<VSSDeviceDialog>("Device Information", parameters, options);

        return;

    }

    /// <summary>
    /// Dispose the VSSOverViewV2 component
    /// </summary>
    /// <returns></returns>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Dispose the debounce timer
            _debounceTimer?.Stop();
            // Disposing here prevents a pending refresh from running after the component is gone.
            _debounceTimer?.Dispose();

            // Removing the same method group that was added detaches exactly the handlers attached
            // in OnInitializedAsync.
            if (_eventHasSubscribers)
            {
                vSSService.AsyncLocalVSSRefreshRequested -= DebouncedRefresh;
                uiService.AsyncUIRefreshRequested -= DebouncedRefresh;
                _eventHasSubscribers = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSOverViewV2 DisposeAsync Exception: {Message}", ex.Message);
        }
        // Nothing here is asynchronous. This only satisfies the ValueTask signature.
        await Task.CompletedTask;
    }

    #endregion Public Methods
}
