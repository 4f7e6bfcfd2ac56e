/*
 * Blazor page listing the stored PoE switches. It loads them from IPoERepository on init, then
 * subscribes Refresh to the PoE service's refresh event and unsubscribes when disposed. History
 * and port-device views open as MudBlazor dialogs for the chosen switch.
 */
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.Device.PoE.Dto;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace HealthMonitor.Server.Components.Device.PoE;

/// <summary>
/// The stored PoE switches: add through PoEDrawer, edit and delete a row, its history and its
/// port devices; reloaded whenever the PoE service asks for a refresh.
/// </summary>
public partial class PoESwitchList : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<PoESwitchList> _logger { get; set; } = default!;
    [Inject] private IPoERepository PoERepository { get; set; } = default!;
    [Inject] private IPoEService PoEService { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;

    private List<PoESwitch> switches = new();
    private readonly Dictionary<int, PoEDrawer> editDrawers = new();
    private readonly Dictionary<int, PoEDrawer> deleteDrawers = new();
    /// <summary>
    /// Flips to false after the first render, which then forces one more render so markup that
    /// reads it can change.
    /// </summary>
    public bool FirstRender { get; set; } = true;

    protected override async Task OnInitializedAsync()
    {
        await Refresh();
        // Subscribed after the first load, so an event raised during that load does not start a
        // second one.
        PoEService.AsyncRefreshRequested += Refresh;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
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
            // On failure the previous list stays shown and the error is only logged.
            switches = await PoERepository.GetAllPoESwitchDevice();
            // InvokeAsync lets this run when the event is raised outside the renderer's context.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"PoESwitchList Refresh Exception :{ex.Message}");
        }
    }

    private void ShowHistory(PoESwitch poESwitch)
    {
        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Large, FullWidth = true };
        // The dialog is titled with the switch name and closes on Escape.
        DialogService.Show<PoESwitchHistoryDialog>(poESwitch.Name, new DialogParameters<PoESwitchHistoryDialog> { { x => x.poESwitch, poESwitch } }, options);
    }

    private void ShowDevices(PoESwitch poESwitch)
    {
        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Large, FullWidth = true };
        var parameters = new DialogParameters<PoEDeviceTableDialog>
        {
            { x => x.poESwitch, poESwitch },
            { x => x.action, PoEDeviceTableAction.TakePoETableDeviceFromApi },
        };
        DialogService.Show<PoEDeviceTableDialog>("PoE Device List", parameters, options);
    }

    public async ValueTask DisposeAsync()
    {
        // Without this the service would keep calling Refresh on a disposed component.
        PoEService.AsyncRefreshRequested -= Refresh;
        await Task.CompletedTask;
    }
}
