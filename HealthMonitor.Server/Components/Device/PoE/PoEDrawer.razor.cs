/*
 * Backs a side drawer for adding, editing or deleting a PoE switch, with the action chosen by the
 * deviceAction parameter and the switch taken from a cascading value. Opening the drawer sets its
 * anchor and size, and the first render prepares the switch: a blank one for Add, or a fresh copy
 * from the repository for Edit. Submit validates the form and checks the name, then does the
 * chosen action. Add first asks the device for its system information, stores the switch and
 * records a first history snapshot through processHistory. Each action that succeeds closes the
 * drawer and asks the service to refresh.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Components.Device.PoE;

public partial class PoEDrawer : ComponentBase, IAsyncDisposable
{
    [Inject]
    private ILogger<PoEDrawer> _logger { get; set; } = default!;
    [Inject]
    private NavigationManager _navigationManager { get; set; } = default!;

    [Parameter]
    public DeviceAction deviceAction { get; set; }
    [CascadingParameter]
    public PoESwitch? targetSwitch { get; set; }
    private bool open;

    private Anchor anchor;
    private string width;
    private string height;
    public IMask ipv4Mask { get; set; }
    public bool FirstRender { get; set; } = true;

    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private IPoEService PoEService { get; set; }
    [Inject] private IPoERepository PoERepository { get; set; }
    [Inject] private IDialogService DialogService { get; set; }
    /// <summary>Opens the drawer</summary>
    public void OpenDrawer(Anchor anchor)
    {
        open = true;
        this.anchor = anchor;
        // Only these four anchors set a size; any other anchor keeps the width and height left
        // from the previous call, for example "400px" by "100%" after an End opening.
        switch (anchor)
        {
            case Anchor.Start:
                width = "300px";
                height = "100%";
                break;
            case Anchor.End:
                width = "400px";
                height = "100%";
                break;
            case Anchor.Bottom:
                width = "100%";
                height = "200px";
                break;
            case Anchor.Top:
                width = "100%";
                height = "350px";
                break;
        }
    }

    /// <summary>
    /// Always opens on the right side, 400px wide. For Add it replaces whatever switch was cascaded
    /// in with a blank one, so the form starts empty; Edit and Delete keep the cascaded switch as
    /// it is.
    /// </summary>
    public async Task OpenEditDrawer()
    {
        OpenDrawer(Anchor.End);
        FirstRender = false;
        ipv4Mask = RegexMask.IPv4(false, '0');

        switch (deviceAction)
        {
            case DeviceAction.Add:
                targetSwitch = new PoESwitch();
                break;
            case DeviceAction.Edit:
                break;
            case DeviceAction.Delete:
                break;
        }
        // StateHasChanged is run through InvokeAsync so the re-render is queued on the component's
        // dispatcher even when this method is called from outside it.
        await InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Setup runs once, after the first render, because the repository query is
            // asynchronous and the cascaded switch is already known by then.
            if (firstRender)
            {
                Snackbar.Configuration.PositionClass = MudBlazor.Defaults.Classes.Position.BottomEnd;
                FirstRender = false;
                ipv4Mask = RegexMask.IPv4(false, '0');

                switch (deviceAction)
                {
                    case DeviceAction.Add:
                        targetSwitch = new PoESwitch();
                        break;
                    case DeviceAction.Edit:
                        if (targetSwitch != null)
                        {
                            // Edit reloads the switch by its Id, so the form shows stored values
                            // rather than the cascaded object; the repository result, even null,
                            // replaces targetSwitch.
                            targetSwitch = await PoERepository.QueryPoESwitch(targetSwitch.Id);
                        }
                        break;
                    case DeviceAction.Delete:
                        break;
                }

                // The second render is only requested when there is a switch to show.
                if (targetSwitch != null)
                {
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
        }
        catch (Exception e)
        {
            // Errors during setup are only logged, so the drawer still renders with whatever state
            // was reached.
            _logger.LogError(e, $"PoEDrawer OnAfterRenderAsync Exception :{e.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Task.CompletedTask;
    }

    MudForm form = default!;
    public bool isBusy { get; set; }
    /// <summary>
    /// Every path ends by clearing isBusy and re-rendering, including an invalid form, a duplicate
    /// name and a failed device call.
    /// </summary>
    private async Task Submit()
    {
        await form.Validate();
        if (form.IsValid)
        {
            isBusy = true;

            // Renders the busy state before the slow repository and device calls begin.
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });

            try
            {
                // The name check runs for all three actions, Delete included; a false result shows
                // the "already exists" warning and nothing is changed.
                var valid = await PoERepository.VaildPoESwitchName(targetSwitch);
                if (valid)
                {
                    switch (deviceAction)
                    {
                        case DeviceAction.Add:
                            // The device must answer before anything is saved: its model name and
                            // MAC address are copied into the switch, and a null answer leaves the
                            // store untouched and shows a warning.
                            var info = await PoEService.GetPoESystemInfo(targetSwitch);
                            if (info != null)
                            {
                                targetSwitch.ModelName = info.system.information.model_name;
                                targetSwitch.Mac = info.system.information.mac_addr;
                                try
                                {
                                    var msg = $"{targetSwitch.Name} create success";
                                    await PoERepository.InsertPoESwitch(targetSwitch);
                                    // Runs after the insert so the first history snapshot is
                                    // written for a switch that is already stored.
                                    await processHistory(targetSwitch);
                                    Snackbar.Add(msg, MudBlazor.Severity.Success);
                                    open = false;
                                    await PoEService.InvokeRequestRefreshAsync();
                                }
                                catch (Exception e) { _logger.LogError(e, $"PoEDrawer Submit Exception :{e.Message}"); }
                            }
                            else
                            {
                                Snackbar.Add($"No response from device", MudBlazor.Severity.Warning);
                            }
                            break;
                        case DeviceAction.Edit:
                            try
                            {
                                var msg = $"{targetSwitch.Name} update success";
                                await PoERepository.UpdatePoESwitch(targetSwitch);
                                Snackbar.Add(msg, MudBlazor.Severity.Success);
                                open = false;
                                await PoEService.InvokeRequestRefreshAsync();
                            }
                            catch (Exception e) { _logger.LogError(e, $"PoEDrawer Submit Exception :{e.Message}"); }
                            break;
                        case DeviceAction.Delete:
                            try
                            {
                                var result = "";
                                var r = await DialogService.ShowMessageBox(
                                "Warning",
                                $"Are you sure you want to remove this {targetSwitch.Name} {"PoE swtich"} ?",
                                yesText: "DELETE", cancelText: "CANCEL");
                                // A null dialog result counts as cancel and any other result
                                // counts as confirmation.
                                result = r == null ? "CANCEL" : "DELETE";
                                if (result == "DELETE")
                                {
                                    // The false argument is passed on to the repository as shown;
                                    // a false return is reported as no response from the device.
                                    var delete = await PoERepository.ClearPoEDeviceAndHistory(targetSwitch, false);
                                    if (delete)
                                    {
                                        var msg = $"{targetSwitch.Name} {"PoE switch"} delete success";
                                        Snackbar.Add(msg, MudBlazor.Severity.Success);
                                        open = false;
                                        await PoEService.InvokeRequestRefreshAsync();
                                    }
                                    else
                                    {
                                        Snackbar.Add($"No response from device", MudBlazor.Severity.Warning);

                                    }
                                }
                            }
                            catch (Exception e) { _logger.LogError(e, $"PoEDrawer Submit Exception :{e.Message}"); }
                            break;
                    }
                }
                else
                {
                    Snackbar.Add($"{targetSwitch.Name} already exists", MudBlazor.Severity.Warning);
                }

            }
            catch (Exception ex)
            {
                // Reached when the name check, or the system information query in Add, throws; the
                // user sees the no-response warning.
                Snackbar.Add($"No response from device", MudBlazor.Severity.Warning);
                _logger.LogError(ex, $"PoEDrawer Submit Exception :{ex.Message}");
            }
        }
        isBusy = false;
        await InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    /// <summary>
    /// Builds one history record from three separate device queries. The record starts offline, and
    /// any query that returns data attaches its part and marks it online. For example, if system
    /// information throws but port status returns data, the record is online with only
    /// statusHistory set. Each query has its own try block, so one failure does not stop the
    /// others.
    /// </summary>
    private async Task processHistory(PoESwitch poeDevice)
    {
        PoEInfoHistory poEInfoHistory = new PoEInfoHistory() { PoESwitchId = poeDevice.Id, isOnline = false };
        PoEInformationHistory? poEInformationHistory = null;
        try
        {
            var info = await PoEService.GetPoESystemInfo(poeDevice);
            if (info != null)
            {
                // Copies only CPU load, RAM and the three temperature readings; the model name and
                // MAC are not part of the history.
                poEInformationHistory = new PoEInformationHistory
                {
                    cpu_load = info.system.information.cpu_load,
                    ram = info.system.information.ram,
                    temperature_1 = info.system.information.temperature_1,
                    temperature_2 = info.system.information.temperature_2,
                    temperature_3 = info.system.information.temperature_3
                };
                poEInfoHistory.informationHistory = poEInformationHistory;
                poEInfoHistory.isOnline = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"PoEDeviceMonitorJob Request PoE Information api result Exception :{ex.Message}");
        }

        PoEStatusHistory? poEStatusHistory = null;
        try
        {
            var status = await PoEService.GetPoEPortStatus(poeDevice);
            if (status != null)
            {
                poEStatusHistory = new PoEStatusHistory();
                poEStatusHistory.poe = status.poe;
                poEInfoHistory.statusHistory = poEStatusHistory;
                poEInfoHistory.isOnline = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"PoEDeviceMonitorJob Request PoE Status api result Exception :{ex.Message}");
        }

        // Starts as an empty list so the table dictionary is still updated, with no devices, when
        // the table query fails or returns null.
        var poeDevices = new List<PoETableDevice>();
        try
        {
            var tables = await PoEService.GetPoEDevListTableResp(poeDevice);
            if (tables != null)
            {
                poeDevices = tables;
                poEInfoHistory.TableDevices = poeDevices;
                poEInfoHistory.isOnline = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"PoEDeviceMonitorJob Request PoE Table Device api result Exception :{ex.Message}");
        }

        // This call sits outside any try block here, so an exception from it leaves
        // processHistory, skips the history insert and is caught by the caller in Submit.
        await PoEService.UpdatePoEDeviceTableDict(poeDevice, poeDevices);

        try
        {
            // Insert errors are logged and not rethrown, so the Add in Submit still reports
            // success.
            await PoERepository.InsertPoEHistories(poEInfoHistory);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"PoEDeviceMonitorJob Insert PoE Info History Exception :{ex.Message}");
        }
    }
}
