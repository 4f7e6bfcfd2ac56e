/*
 * Code-behind for a MudBlazor dialog that shows one VSS device with its extended stats and lets
 * the user switch to another device. On initialization it loads the device's stats and then
 * subscribes once to a VSS refresh event and a UI refresh event. Refresh reloads the device from
 * the cache by nodeUID, and OpenDialog swaps in a device picked from a nested VSSDeviceDialog.
 * DisposeAsync detaches both handlers and disposes the content navigation.
 */
using HealthMonitor.Server.Components.LocalSystem.Dialog;
using HealthMonitor.Shared.Service;
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Components.VSS;

public partial class VSSDeviceHistoryDialog : ComponentBase, IAsyncDisposable
{
    [CascadingParameter] IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ILogger<VSSDeviceHistoryDialog> _logger { get; set; } = null!;
    [Inject] private IVSSService vSSService { get; set; } = null!;
    [Inject] private INVRService nVRService { get; set; } = null!;
    [Inject] private IUIService uiService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Parameter] public VSSDevice? vSSDevice { get; set; }
    [Parameter]
    public List<string> treeList { get; set; } = new List<string>();
    [Parameter] public bool loadingRender { get; set; } = false;
    [Parameter] public int counter { get; set; }
    [Inject] NavigationManager _navigationManager { get; set; } = null!;
    public bool FirstRender { get; set; } = true;
    /// <summary>
    /// Set only after both handlers are attached, so initialization subscribes at most once and
    /// DisposeAsync detaches only what was attached.
    /// </summary>
    private bool _eventHasSubscribers = false;
    private string _id = Guid.NewGuid().ToString();
    public MudBlazor.Color Color = Color.Success;
    public MudPageContentNavigation? _contentNavigation;
    private bool _nvrBtnloading = false;
    private bool _nvrDrawerOpen = false;
    /// <summary>
    /// Holds null until GetStats first succeeds, so markup reading it must allow for a failed or
    /// missing load.
    /// </summary>
    public DeviceExtendInfo respStats { get; set; } = null!;
    /// <summary>
    /// 防止重複 dispose
    /// </summary>
    private bool _disposed = false;

    private void Submit() => MudDialog?.Close(DialogResult.Ok(true));
    private void Cancel() => MudDialog?.Cancel();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // With no device there is nothing to show, so the dialog cancels itself and never
        // subscribes.
        if (vSSDevice is null)
        {
            _logger.LogWarning("VSSDeviceHistoryDialog initialized with null vSSDevice. Closing dialog.");
            Cancel();
            return;
        }
        if (!_eventHasSubscribers)
        {
            try
            {
                // 獲取最新的設備狀態信息
                respStats = await vSSService.GetStats(vSSDevice);

                //訂閱 VSS 刷新事件
                vSSService.AsyncLocalVSSRefreshRequested += Refresh;
                //訂閱UI重新整理事件
                uiService.AsyncUIComponentRefreshRequested += RefreshFromComponent;
                _eventHasSubscribers = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing VSSDeviceHistoryDialog: {Message}", ex.Message);
            }
        }
    }
    /// <summary>
    /// Handler for the UI refresh event; it clears the loading state and re-renders.
    /// </summary>
    private Task RefreshFromComponent()
    {
        loadingRender = false;
        StateHasChanged();
        return Task.CompletedTask;
    }
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Flipping FirstRender and re-rendering once lets the markup treat the first pass
        // differently from later ones.
        if (firstRender)
        {
            FirstRender = false;
            StateHasChanged();
        }

        return Task.CompletedTask;
    }
    private async Task Refresh()
    {
        if (vSSDevice is null)
        {
            return;
        }
        try
        {
            // Looks the device up again by nodeUID; a null result means it is no longer cached, so
            // the dialog closes instead of showing stale data.
            VSSDevice? cachedDevice = await vSSService.QueryVSSDeviceFromCache(vSSDevice.nodeUID);
            if (cachedDevice is not null)
            {
                vSSDevice = cachedDevice;
                respStats = await vSSService.GetStats(vSSDevice);
                StateHasChanged();
            }
            else
                Cancel();

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSDeviceHistoryDialog Refresh exception: {Message}", ex.Message);
        }
    }
    /// <summary>
    /// Turns the NVR button's loading state on for about 50 ms with a render on each side, so the
    /// busy state can show briefly; no NVR data is fetched here.
    /// </summary>
    private async Task getNVRInfo()
    {
        _nvrBtnloading = true;
        StateHasChanged();
        await Task.Delay(50);
        _nvrBtnloading = false;
        StateHasChanged();
    }
    private async Task OpenDialog(VSSDeviceType deviceType, DeviceFilterType filterType)
    {
        try
        {
            var options = new DialogOptions
            {
                CloseOnEscapeKey = true,
                MaxWidth = MaxWidth.Medium,
                FullWidth = true,
                NoHeader = true,
                CloseButton = true,
            };
            // The nested dialog is filtered by the current device, and noDialog is passed as true
            // to it.
            var parameters = new DialogParameters<VSSDeviceDialog>
            {
                { x => x.selectedDeviceType, deviceType },
                { x => x.filterType, filterType },
                { x => x.filterVSSDevice, vSSDevice },
                { x => x.noDialog, true }
            };
            var instanceRef = await DialogService.ShowAsync<VSSDeviceDialog>("Device Information", parameters, options);
            var result = await instanceRef.Result;

            // Only a confirmed result whose Data is a VSSDevice replaces the current device; a
            // cancel or any other payload leaves the state unchanged.
            if (!result.Canceled && result.Data is VSSDevice pickedDevice)
            {
                loadingRender = true;

                vSSDevice = pickedDevice;

                // Renders the new device with the loading flag set before its stats arrive.
                StateHasChanged();
                //執行對應事件，更新UI資料
                try
                {
                    respStats = await vSSService.GetStats(vSSDevice);
                    // Asks the UI service to refresh after the stats reload.
                    await uiService.InvokeUIRefreshAsync(); // 確認有 invoek refresh localVSS
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error refreshing stats after device selection: {Message}", ex.Message);
                }
                finally
                {
                    // Runs even when GetStats or the UI refresh throws, so the loading state never
                    // stays stuck on.
                    loadingRender = false;
                    StateHasChanged();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSDeviceHistoryDialog OpenDialog exception: {Message}", ex.Message);
        }
    }
    /// <summary>
    /// 異步釋放資源 - 解除訂閱並釋放 Mud 內容導航容
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, so handlers are not removed twice.
        if (_disposed) return;
        _disposed = true;
        try
        {
            // 解除訂閱，避免記憶體洩漏
            if (_eventHasSubscribers)
            {
                // Removes the same method groups that were added, which detaches these handlers
                // from the service events.
                vSSService.AsyncLocalVSSRefreshRequested -= Refresh;

                uiService.AsyncUIComponentRefreshRequested -= RefreshFromComponent;
                _eventHasSubscribers = false;
            }

            // 釋放 Mud 內容導航資源
            if (_contentNavigation is not null)
            {
                // Disposed only if the navigation reference was assigned; exceptions here and
                // above are logged, not rethrown.
                await _contentNavigation.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSDeviceHistoryDialog DisposeAsync exception: {Message}", ex.Message);
        }
    }
}
