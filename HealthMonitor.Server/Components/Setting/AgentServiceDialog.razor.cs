/*
 * Renders a dialog where the user can disconnect the agent service and switch remote access on or
 * off. OnInitializedAsync subscribes to the agent's connect and disconnect events once, then reads
 * the subscription state, the hub status and the stored client connection config to set the
 * initial switch values. DisposeAsync removes those handlers. The render tree is built in code:
 * skeleton placeholders show until initialisation clears FirstRender, and after that two switches
 * route changes to OnConnectedServiceChanged and OnRemoteAccessChanged. Both handlers call the
 * agent service, _frpClientManager and the store, then re-render or close the dialog.
 */
using HealthMonitor.AWS.Service.Data;
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Core.Proxy;
using HealthMonitor.Core.Services;
using HealthMonitor.Core.SignalR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace HealthMonitor.Server.Components.Setting
{
    /// <summary>
    /// Implements IAsyncDisposable so the event handlers added in OnInitializedAsync can be
    /// detached when the component is removed.
    /// </summary>
    public class AgentServiceDialog : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Cascaded by the dialog host; OnConnectedServiceChanged closes the dialog through it
        /// after a confirmed disconnect.
        /// </summary>
        [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>
        /// Guards subscription so the handlers are attached at most once and DisposeAsync detaches
        /// them only when they were attached.
        /// </summary>
        public bool _eventHasSubscribers = false;
        public bool _loading = false;
        /// <summary>
        /// Stays true until OnInitializedAsync has read the stored state; while true,
        /// BuildDialogContent draws skeletons instead of the switches.
        /// </summary>
        public bool FirstRender { get; set; } = true;

        [Inject] private Microsoft.Extensions.Logging.ILogger<AgentServiceDialog> _logger { get; set; } = null!;
        [Inject] private NavigationManager _navigationManager { get; set; } = null!;
        [Inject] private IHMAgentService _hmAgentService { get; set; } = null!;
        [Inject] private IHMCService _hmcService { get; set; } = null!;
        [Inject] private IFrpClientManager _frpClientManager { get; set; } = null!;
        [Inject] private IStoreService _storeService { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ISnackbar _snackBar { get; set; } = null!;
        public bool IsConnected { get; set; } = false;
        public bool ConnectedService { get; set; } = false;
        public bool RemoteAccess { get; set; } = false;
        /// <summary>
        /// Controls the overlay and spinner over the remote access row while OnRemoteAccessChanged
        /// is running.
        /// </summary>
        public bool OTAInProgress { set; get; } = false;
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            _snackBar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
            if (!_eventHasSubscribers)
            {
                _hmAgentService.OnConnected += OnConnectedAgent;
                _hmAgentService.OnDisconnected += OnDisconnectedAgent;
                // Both switches are reset to off before the awaits below, so they stay off when
                // the agent is not subscribed or no config is stored.
                ConnectedService = false;
                RemoteAccess = false;
                _eventHasSubscribers = true;
                // When the agent is not subscribed, the stored config is never read and only
                // IsConnected is set.
                var isSubscribe = await _hmAgentService.IsSubscribe();
                if (!isSubscribe)
                {
                    IsConnected = false;
                }
                else
                {
                    // IsConnected is true only when the hub status is exactly Connected.
                    IsConnected = _hmAgentService.GetStatus() == HubStatus.Connected;
                    // The property pattern skips a null config; in that case ConnectedService and
                    // RemoteAccess keep their false values.
                    if (await _storeService.GetClientConnectionConfig() is {} clientConfig)
                    {
                        // A stored deviceId marks the service as connected; for example, an empty
                        // deviceId leaves the switch off even when remote access is enabled.
                        if (!string.IsNullOrEmpty(clientConfig.deviceId))
                        {
                            ConnectedService = true;
                        }
                        else
                        {
                            ConnectedService = false;
                        }

                        RemoteAccess = clientConfig.enableRemoteAccess;
                    }
                }
                // Cleared only inside the one-time block, so the skeletons give way to the
                // switches on the render that follows initialisation.
                FirstRender = false;
                
            }
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // Queues one extra render after the first, so the view reflects state set
                    // during initialisation.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OnAfterRenderAsync");
            }
        }

        /// <summary>
        /// Turning off stops the running client process; turning on first runs the download, and
        /// RemoteAccess ends up holding its result. Either way ToggleRemoteAccess then receives the
        /// final RemoteAccess value. For example, turning on with a failed download shows an error
        /// and calls ToggleRemoteAccess(false).
        /// </summary>
        public async Task OnRemoteAccessChanged(bool remoteAccess)
        {
            try
            {
                OTAInProgress = true;
                _logger.LogInformation("OnRemoteAccessChanged from RemoteAccess: " + RemoteAccess + " to RemoteAccess: " + remoteAccess);
                // Set before the awaits so the switch shows the requested value while the work
                // runs.
                RemoteAccess = remoteAccess;
                if (!remoteAccess)
                {
                    var isClientProcess = _frpClientManager.CheckProcess();
                    if (isClientProcess)
                    {
                        _logger.LogInformation("Stopping FRPC process.");
                        await _frpClientManager.StopFrpcProcess(true);
                    }
                }
                else
                {
                    // The switch stays on only if this returns true; a false result turns it back
                    // off.
                    var downloaded = await _frpClientManager.ProcessFrpOTADownload();
                    RemoteAccess = downloaded;
                    if (!downloaded)
                    {
                        _snackBar.Add("Failed to enable Remote Access. A required component is missing or unavailable."
                            , Severity.Error
                            , config =>
                        {
                            // The snackbar icon is supplied as inline SVG path markup.
                            config.Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>";
                        });

                    }

                }
                // Runs on both branches, after any process stop or download has finished.
                await _frpClientManager.ToggleRemoteAccess(RemoteAccess);
                OTAInProgress = false;
            }
            catch (Exception ex)
            {
                _logger.LogError("AgentServiceDialog OnRemoteAccessChanged Exception :" + ex.Message);
                // Rethrown after logging, so the exception propagates out of the switch's
                // ValueChanged callback.
                throw;
            }

        }

        /// <summary>
        /// Only a change to off is acted on; a change to on leaves ConnectedService unchanged.
        /// </summary>
        public async Task OnConnectedServiceChanged(bool connectedService)
        {
            try
            {
                if (!connectedService)
                {
                    // Returns a nullable bool, which is null when the message box is dismissed
                    // without choosing a button.
                    var result = await DialogService.ShowMessageBox(
                     title: "Are you sure you want to disconnect from this service?",
                     message: "Disconnecting will stop the synchronization of all devices managed by this VSS. You will need to set up the connection again to restore synchronization.",
                     yesText: "Disconnect",
                     cancelText: "Cancel");

                    // Proceeds only on an explicit Disconnect; Cancel or dismissal sets the switch
                    // back to on.
                    if (result is not null && result == true)
                    {
                        // Read before ClearClientConnectionConfig runs, because the logout call
                        // needs deviceId and machineUUID from it.
                        var conConfig = await _storeService.GetClientConnectionConfig();
                        // Order: stop the agent, log out, stop the client process if it is
                        // running, clear the stored config, then close the dialog.
                        await _hmAgentService.StopAgentService();
                        await _hmcService.LogoutOBMServiceInVPP(conConfig.deviceId, conConfig.machineUUID);
                        var isClientProcess = _frpClientManager.CheckProcess();
                        if (isClientProcess)
                        {
                            _logger.LogInformation("OnConnectedServiceChanged ....  Stopping FRPC process");
                            await _frpClientManager.StopFrpcProcess(true);
                        }

                        await _storeService.ClearClientConnectionConfig();

                        // The Ok(true) result lets the code that opened the dialog see that a
                        // disconnect took place.
                        MudDialog.Close(DialogResult.Ok(true));

                    }
                    else
                    {
                        ConnectedService = true;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.LogError("AgentServiceDialog OnConnectedServiceChanged Exception :" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Raised by _hmAgentService; InvokeAsync moves the re-render onto the component's
        /// dispatcher, since the event may fire from another thread.
        /// </summary>
        private async Task OnConnectedAgent()
        {
            try
            {
                IsConnected = true;
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("AgentServiceDialog OnConnectedAgent Exception :" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Mirror of OnConnectedAgent; marks the agent disconnected and re-renders.
        /// </summary>
        private async Task OnDisconnectedAgent()
        {
            try
            {
                IsConnected = false;
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("AgentServiceDialog OnDisconnectedAgent Exception :" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Holds _loading true for 2500 ms and then sets it back to false.
        /// </summary>
        private async Task Logout()
        {
            try
            {
                _loading = true;
                await Task.Delay(2500);
                _loading = false;
            }
            catch (Exception ex)
            {
                _logger.LogError("AgentServiceDialog Logout Exception :" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// remove event subscription
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_eventHasSubscribers)
            {
                // The flag is cleared first, so a second DisposeAsync call does nothing.
                _eventHasSubscribers = false;
                _hmAgentService.OnConnected -= OnConnectedAgent;
                _hmAgentService.OnDisconnected -= OnDisconnectedAgent;
            }
            // No asynchronous cleanup is needed; the completed task satisfies the async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Hand-built render tree. Each sequence number is a fixed literal that identifies its call
        /// site to the diffing algorithm, and the numbers are unique across the builder methods
        /// below.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "ActionsClass", "justify-center");
            builder.AddAttribute(2, "TitleContent", new RenderFragment(BuildTitleContent));
            builder.AddAttribute(7, "DialogContent", new RenderFragment(BuildDialogContent));
            // An empty fragment leaves the dialog's action area blank.
            builder.AddAttribute(77, "DialogActions", new RenderFragment(actions => { }));
            builder.CloseComponent();
        }

        private void BuildTitleContent(RenderTreeBuilder title)
        {
            title.OpenComponent<MudText>(3);
            title.AddComponentParameter(4, "Typo", Typo.subtitle1);
            title.AddAttribute(5, "ChildContent", new RenderFragment(text =>
            {
                text.AddContent(6, "MELTALIX Service Management");
            }));
            title.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder content)
        {
            // Shows two rectangular skeletons, 160px and 200px tall, until initialisation
            // finishes.
            if (FirstRender)
            {
                content.OpenComponent<MudStack>(8);
                content.AddAttribute(9, "ChildContent", new RenderFragment(skeletons =>
                {
                    skeletons.OpenComponent<MudSkeleton>(10);
                    skeletons.AddComponentParameter(11, "SkeletonType", SkeletonType.Rectangle);
                    skeletons.AddComponentParameter(12, "Width", "100%");
                    skeletons.AddComponentParameter(13, "Height", "160px");
                    skeletons.CloseComponent();
                    skeletons.OpenComponent<MudSkeleton>(15);
                    skeletons.AddComponentParameter(16, "SkeletonType", SkeletonType.Rectangle);
                    skeletons.AddComponentParameter(17, "Width", "100%");
                    skeletons.AddComponentParameter(18, "Height", "200px");
                    skeletons.CloseComponent();
                }));
                content.CloseComponent();
                // Returns early so the image and the switches are not rendered alongside the
                // skeletons.
                return;
            }

            content.OpenComponent<MudStack>(19);
            content.AddComponentParameter(20, "Justify", (Justify?)Justify.Center);
            content.AddComponentParameter(21, "AlignItems", (AlignItems?)AlignItems.Center);
            content.AddComponentParameter(22, "Row", true);
            // Centred row holding the 380 by 160 connection image.
            content.AddAttribute(23, "ChildContent", new RenderFragment(image =>
            {
                image.OpenComponent<MudImage>(24);
                image.AddComponentParameter(25, "Src", "img/img_connected_vpp.png");
                image.AddComponentParameter(26, "Width", (int?)380);
                image.AddComponentParameter(27, "Height", (int?)160);
                image.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<MudStack>(29);
            content.AddComponentParameter(30, "Class", "pa-2");
            content.AddComponentParameter(31, "Spacing", 2);
            // Settings stack: a heading and a row of text plus a switch, once for the connected
            // service and once for remote access.
            content.AddAttribute(32, "ChildContent", new RenderFragment(settings =>
            {
                settings.OpenComponent<MudText>(33);
                settings.AddComponentParameter(34, "Typo", Typo.subtitle1);
                settings.AddAttribute(35, "ChildContent", new RenderFragment(text =>
                {
                    text.AddContent(36, "Service Connected");
                }));
                settings.CloseComponent();

                settings.OpenComponent<MudStack>(38);
                settings.AddComponentParameter(39, "Row", true);
                settings.AddAttribute(40, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<MudText>(41);
                    row.AddComponentParameter(42, "Typo", Typo.button);
                    row.AddAttribute(43, "ChildContent", new RenderFragment(text =>
                    {
                        text.AddContent(44, "The devices managed by this VSS are synced with the MELTALIX service. Disconnecting will stop synchronization, requiring re-setup to restore it.");
                    }));
                    row.CloseComponent();
                    row.OpenComponent<MudSwitch<bool>>(46);
                    row.AddComponentParameter(47, "Color", Color.Info);
                    // Value and ValueChanged together form a manual two-way binding: the switch
                    // shows ConnectedService, and a toggle calls OnConnectedServiceChanged, which
                    // decides the final state.
                    row.AddComponentParameter(48, "Value", ConnectedService);
                    row.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnConnectedServiceChanged));
                    row.CloseComponent();
                }));
                settings.CloseComponent();

                settings.OpenComponent<MudText>(51);
                settings.AddComponentParameter(52, "Typo", Typo.subtitle1);
                settings.AddAttribute(53, "ChildContent", new RenderFragment(text =>
                {
                    text.AddContent(54, "Remote Access");
                }));
                settings.CloseComponent();

                settings.OpenComponent<MudStack>(56);
                settings.AddComponentParameter(57, "Row", true);
                settings.AddAttribute(58, "ChildContent", new RenderFragment(row =>
                {
                    row.OpenComponent<MudText>(59);
                    row.AddComponentParameter(60, "Typo", Typo.button);
                    row.AddAttribute(61, "ChildContent", new RenderFragment(text =>
                    {
                        text.AddContent(62, "Granting technical support personnel remote access to the devices for viewing device status, performing maintenance, and troubleshooting.");
                    }));
                    row.CloseComponent();
                    row.OpenComponent<MudSwitch<bool>>(64);
                    row.AddComponentParameter(65, "Color", Color.Info);
                    row.AddComponentParameter(66, "Value", RemoteAccess);
                    // Binds toggles to OnRemoteAccessChanged, which may flip RemoteAccess back to
                    // false when the download fails.
                    row.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnRemoteAccessChanged));
                    row.CloseComponent();
                    row.OpenComponent<MudOverlay>(69);
                    // Visible while OTAInProgress is true; Absolute positions the overlay
                    // absolutely instead of over the whole page.
                    row.AddComponentParameter(70, "Visible", OTAInProgress);
                    row.AddComponentParameter(71, "DarkBackground", true);
                    row.AddComponentParameter(72, "Absolute", true);
                    row.AddAttribute(73, "ChildContent", new RenderFragment(overlay =>
                    {
                        overlay.OpenComponent<MudProgressCircular>(74);
                        overlay.AddComponentParameter(75, "Color", Color.Info);
                        // An indeterminate spinner, since the operation reports no progress.
                        overlay.AddComponentParameter(76, "Indeterminate", true);
                        overlay.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                settings.CloseComponent();
            }));
            content.CloseComponent();
        }
    }
}
