/*
 * Shows a coloured icon button for the agent service connection, and renders it only when the
 * request's "username" cookie is "VSS". Initialization subscribes to the service's OnConnected and
 * OnDisconnected events and then reads the current status. DisposeAsync removes those handlers.
 * UpdateConnectionStatus and the two event handlers share one three-way state made of IsConnected,
 * statusIcon and statusColor. That state decides both how the button looks and which dialog a
 * click opens: the login dialog when not subscribed, otherwise the status dialog.
 */
using HealthMonitor.Core.SignalR;
using HealthMonitor.Server.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace HealthMonitor.Server.Components.Setting;

public class ServiceSettingMenuIcon : ComponentBase, IAsyncDisposable
{
    [Inject]
    private ILogger<ServiceSettingMenuIcon> _logger { get; set; }

    [Inject]
    private IHMAgentService _hmAgentService { get; set; }

    [Inject]
    private IDialogService DialogService { get; set; }

    [Inject]
    private IHttpContextAccessor HttpContextAccessor { get; set; }

    [Inject]
    private NavigationManager _navigationManager { get; set; }

    /// <summary>
    /// Ensures the handlers are attached once, and that DisposeAsync detaches them only if they
    /// were attached.
    /// </summary>
    private bool _eventHasSubscribers = false;

    /// <summary>
    /// Null means the service is not subscribed, so a login is needed. True means the hub reports
    /// Connected, and false means subscribed but in any other hub status.
    /// </summary>
    private bool? IsConnected { get; set; } = null;
    /// <summary>
    /// Starts with the same markup as the not-subscribed branch of UpdateConnectionStatus, so
    /// renders before the first status check show that state.
    /// </summary>
    private string statusIcon = "<path d=\"M0 0h24v24H0\" fill=\"none\"/><path d=\"M8 11h8v2H8zm12.1 1H22c0-2.76-2.24-5-5-5h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1zM3.9 12c0-1.71 1.39-3.1 3.1-3.1h4V7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1zM19 12h-2v3h-3v2h3v3h2v-3h3v-2h-3z\"/>";
    /// <summary>
    /// Holds its default value until UpdateConnectionStatus or OnConnectedAgent assigns it.
    /// </summary>
    private Color statusColor;

    // 控制按鈕是否顯示
    private bool isFromVSS = false;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        if (!_eventHasSubscribers)
        {
            _hmAgentService.OnConnected += OnConnectedAgent;
            _hmAgentService.OnDisconnected += OnDisconnectedAgent;
            _eventHasSubscribers = true;
        }

        await UpdateConnectionStatus();
    }


    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // The cookie is read only on the first render, and the flag is set after that render.
            // Without the forced re-render, the button would stay hidden until something else
            // triggered a render.
            if (firstRender)
            {
                // 在首次渲染時檢查來源
                var username = HttpContextAccessor?.HttpContext?.Request?.Cookies?["username"];
                // Each ?. in the chain turns a missing context, request, cookie collection or
                // cookie into null, which leaves the flag false. The comparison ignores case, so
                // "vss" also matches.
                isFromVSS = !string.IsNullOrEmpty(username) &&
                           username.Equals("VSS", StringComparison.OrdinalIgnoreCase);

                // 強制重新渲染以反映按鈕顯示狀態
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the component keeps rendering with
            // isFromVSS unchanged.
            _logger.LogError(ex, "ServiceSettingMenuIcon OnAfterRenderAsync Exception: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// For example, IsSubscribe false gives null, Default colour and the first markup. Subscribed
    /// with status Connected gives true and Success. Subscribed with any other status gives false
    /// and Error.
    /// </summary>
    private async Task UpdateConnectionStatus()
    {
        var isSubscribe = await _hmAgentService.IsSubscribe();
        if (isSubscribe == false)
        {
            IsConnected = null;
            statusIcon = "<path d=\"M0 0h24v24H0\" fill=\"none\"/><path d=\"M8 11h8v2H8zm12.1 1H22c0-2.76-2.24-5-5-5h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1zM3.9 12c0-1.71 1.39-3.1 3.1-3.1h4V7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1zM19 12h-2v3h-3v2h3v3h2v-3h3v-2h-3z\"/>";
            statusColor = Color.Default;
        }
        else
        {
            IsConnected = _hmAgentService.GetStatus() == HubStatus.Connected;
            statusIcon = IsConnected.GetValueOrDefault() ?
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3.9 12c0-1.71 1.39-3.1 3.1-3.1h4V7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1zM8 13h8v-2H8v2zm9-6h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1s-1.39 3.1-3.1 3.1h-4V17h4c2.76 0 5-2.24 5-5s-2.24-5-5-5z\"/>" :
                "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17 7h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1 0 1.43-.98 2.63-2.31 2.98l1.46 1.46C20.88 15.61 22 13.95 22 12c0-2.76-2.24-5-5-5zm-1 4h-2.19l2 2H16zM2 4.27l3.11 3.11C3.29 8.12 2 9.91 2 12c0 2.76 2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1 0-1.59 1.21-2.9 2.76-3.07L8.73 11H8v2h2.73L13 15.27V17h1.73l4.01 4L20 19.74 3.27 3 2 4.27z\"/><path d=\"M0 24V0\" fill=\"none\"/>";
            statusColor = IsConnected.GetValueOrDefault() ? Color.Success : Color.Error;
        }
    }

    private async Task OpenServiceIconDialog()
    {
        try
        {
            // A null state sends the user to log in; true or false both open the status dialog.
            if (!IsConnected.HasValue)
            {
                await OpenServiceLoginDialog();
                return;
            }
            await OpenServiceStatusDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError("OpenServiceIconDialog Exception :" + ex.Message);
            throw;
        }
    }

    private async Task OpenServiceStatusDialog()
    {
        {
            try
            {

                string title = IsConnected.GetValueOrDefault() ? AgentServiceMessageTemplate.Connected_Title : AgentServiceMessageTemplate.Disconnected_Title;

                var dialog = await DialogService.ShowAsync<AgentServiceDialog>(title, LayoutConstants.DialogOptions.ExtraSmallDialog);
                var result = await dialog.Result;
                // Result.Data is cast to bool. Only a non-cancelled true result re-reads the
                // status; cancelling or a null result leaves the icon as it is.
                if (!result.Canceled && result.Data != null && (bool)result.Data)
                {
                    await UpdateConnectionStatus();
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OpenServiceStatusDialog Exception: {Message}", ex.Message);
                throw;
            }
        }
    }

    private async Task OpenServiceLoginDialog()
    {
        {
            try
            {
                // The dialog's result is not read here, so the icon changes only through the event
                // handlers or a later status check.
                await DialogService.ShowAsync<AgentServiceLoginDialog>(AgentServiceMessageTemplate.Login_Title, LayoutConstants.DialogOptions.ExtraSmallDialog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OpenServiceLoginDialog Exception: {Message}", ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Sets the connected state directly instead of asking the service, so it does not call
    /// IsSubscribe or GetStatus.
    /// </summary>
    private async Task OnConnectedAgent()
    {
        try
        {
            // 明確設定為連線成功
            IsConnected = true;
            statusIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3.9 12c0-1.71 1.39-3.1 3.1-3.1h4V7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1zM8 13h8v-2H8v2zm9-6h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1s-1.39 3.1-3.1 3.1h-4V17h4c2.76 0 5-2.24 5-5s-2.24-5-5-5z\"/>";
            statusColor = Color.Success;

            // InvokeAsync runs StateHasChanged on the component's dispatcher, which is required
            // when the event is raised from outside it.
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("OnConnectedAgent Exception :" + ex.Message);
            throw;
        }
    }

    private async Task OnDisconnectedAgent()
    {
        try
        {
            // Re-reads the status instead of assigning false, so an unsubscribed service returns
            // to the null login state.
            await UpdateConnectionStatus();
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OnDisconnectedAgent Exception: {Message}", ex.Message);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_eventHasSubscribers)
        {
            // Cleared first, so a repeated DisposeAsync call skips the removal.
            _eventHasSubscribers = false;
            _hmAgentService.OnConnected -= OnConnectedAgent;
            _hmAgentService.OnDisconnected -= OnDisconnectedAgent;
        }
        await Task.CompletedTask;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Renders nothing for other users, although the event subscriptions are still made during
        // initialization.
        if (isFromVSS)
        {
            __builder.OpenComponent<MudIconButton>(0);
            __builder.AddComponentParameter(1, nameof(MudBlazor.MudIconButton.Icon), statusIcon);
            __builder.AddComponentParameter(2, nameof(MudBlazor.MudIconButton.Color), statusColor);
            // A click goes to OpenServiceIconDialog, which rethrows any exception after logging
            // it.
            __builder.AddComponentParameter(3, nameof(MudBlazor.MudIconButton.OnClick), Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenServiceIconDialog));
            __builder.CloseComponent();
        }
    }
}
