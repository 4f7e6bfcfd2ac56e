/*
 * Two Blazor components for the app shell and its notifications. MainLayout builds the shell by
 * hand in BuildRenderTree. It renders the page title, the MudBlazor theme, color, popover, dialog
 * and snackbar providers, a custom scrollbar, and a MudLayout with an app bar, a persistent drawer
 * holding NavMenu, and main content that wraps the routed page. Both components attach service
 * event handlers during initialization and detach them in DisposeAsync, and a flag ensures each
 * handler is attached only once. NotifyManager records an event whenever the agent service
 * connects or disconnects, sends it over IPC, shows a snackbar for it and re-renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Services;
using MudExtensions;
using HealthMonitor.Core.SignalR;
using HealthMonitor.Core.Services;
using HealthMonitor.Server.Services;
using HealthMonitor.Shared.Dto;
using HealthMonitor.Shared.Utils;
using System.Collections.Concurrent;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Server.DependencyInjection;

namespace HealthMonitor.Server.Components.Layout
{
    public class MainLayout : LayoutComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<MainLayout> _logger { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }
        /// <summary>
        /// Raises OnPageTitleChanged, which is the only path that changes _pageTitle.
        /// </summary>
        [Inject] private ILayoutStateService _layoutStateService { get; set; }

        private bool _firstRender = true;
        /// <summary>
        /// Shown in the browser title until the layout state service reports another title.
        /// </summary>
        private string _pageTitle = "Health Monitoring";

        /// <summary>
        /// True while the event handlers are attached, so initialization subscribes at most once
        /// and DisposeAsync unsubscribes only what was subscribed.
        /// </summary>
        public bool _eventHasSubscribers = false;
        /// <summary>
        /// Drawer state is shared by two paths: the app bar flips it through DrawerToggle, and the
        /// drawer writes it back through OpenChanged.
        /// </summary>
        private bool _drawerOpen = false;
        /// <summary>
        /// Filled by the reference capture at sequence 8 each time the theme provider is rendered.
        /// </summary>
        private MudThemeProvider _mudThemeProvider;
        private void DrawerToggle()
        {
            _drawerOpen = !_drawerOpen;
        }

        public MudTheme CurrentTheme { get; set; }
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();

            if (!_eventHasSubscribers)
            {
                // The theme is assigned inside the same guard, so it is set only on the call that
                // attaches the handlers and before the first BuildRenderTree reads it.
                CurrentTheme = HealthMonitorModule.GetHMTheme();
                _navigationManager.LocationChanged += HandleLocationChanged;
                _layoutStateService.OnPageTitleChanged += HandlePageTitleChanged;
                _eventHasSubscribers = true;
            }
        }

        /// <summary>
        /// The event can be raised outside the renderer's synchronization context, so the re-render
        /// is marshaled through InvokeAsync. Its task is not awaited, so the handler returns before
        /// the render finishes.
        /// </summary>
        private void HandlePageTitleChanged(string newTitle)
        {
            _pageTitle = newTitle;
            InvokeAsync(StateHasChanged);
        }


        /// <summary>
        /// Any exception here is logged rather than thrown, so after-render work cannot break
        /// rendering of the layout.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    _firstRender = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MainLayout OnAfterRender Exception: {Message}", ex.Message);
            }
        }

        private void HandleLocationChanged(object sender, LocationChangedEventArgs e)
        {
        }

        /// <summary>
        /// Each event holds a delegate referencing this component, so without unsubscribing, the
        /// services would keep calling handlers on a disposed layout.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_eventHasSubscribers)
            {
                _eventHasSubscribers = false;
                _navigationManager.LocationChanged -= HandleLocationChanged;
                _layoutStateService.OnPageTitleChanged -= HandlePageTitleChanged;
            }

            // Nothing asynchronous happens, so a completed task is returned to satisfy
            // IAsyncDisposable.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Sequence numbers are fixed literals so the renderer's diff can match frames between
        /// renders. Gaps are allowed, but a number must not be computed at runtime or reused for a
        /// different frame.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The child content reads _pageTitle at render time, so each re-render pushes the
            // latest title into the document head.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, _pageTitle);
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudThemeProvider>(4);
            // Dark mode is forced on for both the theme provider and the color provider, whatever
            // the theme's defaults.
            builder.AddComponentParameter(5, "IsDarkMode", true);
            builder.AddComponentParameter(6, "DefaultScrollbar", true);
            builder.AddComponentParameter(7, "Theme", CurrentTheme);
            builder.AddComponentReferenceCapture(8, value => _mudThemeProvider = (MudThemeProvider)value);
            builder.CloseComponent();

            builder.OpenComponent<MudColorProvider>(10);
            builder.AddComponentParameter(11, "DarkMode", true);
            builder.CloseComponent();

            builder.OpenComponent<MudPopoverProvider>(13);
            builder.CloseComponent();

            builder.OpenComponent<MudDialogProvider>(15);
            builder.AddComponentParameter(16, "BackgroundClass", "dialog-background");
            builder.CloseComponent();

            builder.OpenComponent<MudSnackbarProvider>(18);
            builder.CloseComponent();

            builder.OpenComponent<MudScrollbar>(20);
            // The scrollbar styling is applied globally with an 8px width and height and a radius
            // of 4.
            builder.AddComponentParameter(21, "Selector", ".");
            builder.AddComponentParameter(22, "Width", 8);
            builder.AddComponentParameter(23, "Style", "height:8px;");
            // The colors are passed as the description strings of MudBlazor Color values, not as
            // the enum itself.
            builder.AddComponentParameter(24, "Color", Color.Surface.ToDescriptionString());
            builder.AddComponentParameter(25, "BorderRadius", 4);
            builder.AddComponentParameter(26, "TrackColor", Color.Inherit.ToDescriptionString());
            builder.CloseComponent();

            builder.OpenComponent<MudLayout>(28);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(layoutBuilder =>
            {
                layoutBuilder.OpenComponent<AppBarComponent>(30);
                layoutBuilder.AddComponentParameter(31, "DrawerOpen", _drawerOpen);
                // Passing this as the receiver makes the callback re-render the layout after
                // DrawerToggle runs. That re-render is how the new _drawerOpen reaches the
                // drawer's Open parameter.
                layoutBuilder.AddComponentParameter(32, "OnDrawerToggle", EventCallback.Factory.Create(this, DrawerToggle));
                layoutBuilder.CloseComponent();

                layoutBuilder.OpenComponent<MudDrawer>(34);
                layoutBuilder.AddComponentParameter(35, "Breakpoint", Breakpoint.Xl);
                layoutBuilder.AddComponentParameter(36, "Height", "100%");
                layoutBuilder.AddComponentParameter(37, "OpenMiniOnHover", true);
                layoutBuilder.AddComponentParameter(38, "Class", "d-flex flex-row drawer-menu");
                layoutBuilder.AddComponentParameter(39, "Elevation", 2);
                layoutBuilder.AddComponentParameter(40, "Variant", DrawerVariant.Persistent);
                layoutBuilder.AddComponentParameter(41, "Open", _drawerOpen);
                // This is the other half of the two-way binding: changes the drawer makes itself
                // are stored back into _drawerOpen. Without it, the next render would reset the
                // drawer to the stale value.
                layoutBuilder.AddComponentParameter(42, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => _drawerOpen = value));
                layoutBuilder.AddAttribute(43, "ChildContent", (RenderFragment)(drawerBuilder =>
                {
                    drawerBuilder.OpenComponent<NavMenu>(44);
                    drawerBuilder.CloseComponent();
                }));
                layoutBuilder.CloseComponent();

                layoutBuilder.OpenComponent<MudMainContent>(46);
                layoutBuilder.AddComponentParameter(47, "Class", "hm-main-content d-flex flex-row");
                layoutBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenComponent<MudPaper>(49);
                    contentBuilder.AddComponentParameter(50, "Class", "pa-2 home-grid");
                    contentBuilder.AddComponentParameter(51, "Width", "100%");
                    contentBuilder.AddComponentParameter(52, "Height", "100%");
                    contentBuilder.AddComponentParameter(53, "Elevation", 0);
                    contentBuilder.AddAttribute(54, "ChildContent", (RenderFragment)(paperBuilder =>
                    {
                        // Body is the routed page content supplied by LayoutComponentBase.
                        paperBuilder.AddContent(55, Body);
                    }));
                    contentBuilder.CloseComponent();
                }));
                layoutBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

    }


    /// <summary>
    /// Keeps connection notifications for the agent service in memory; they live only as long as
    /// the component instance.
    /// </summary>
    public class NotifyManager : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<NotifyManager> _logger { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }
        [Inject] private IHMAgentService _hmAgentService { get; set; }
        [Inject] private ISnackbar _snackBar { get; set; }
        [Inject] private IIPCServerService _ipcServerService { get; set; }
        /// <summary>
        /// Events are appended in arrival order. The list is replaced by a new empty one when the
        /// handlers are first attached.
        /// </summary>
        public List<NotifyEvent> notifyEvents { get; set; } = new List<NotifyEvent>();

        public bool FirstRender { get; set; } = true;
        public bool IsOpen { get; set; }
        public bool IsConnected { get; set; }

        public bool _eventHasSubscribers = false;
        public bool ShowNotifyBadge
        {
            get
            {
                // The badge shows while at least one event is unread; an empty list gives false.
                return notifyEvents.Where(x => !x.isRead).Count() > 0;
            }
        }
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // The snackbar configuration is set on the injected ISnackbar. Messages appear bottom
            // right and stay until the user dismisses them.
            _snackBar.Configuration.PositionClass = Defaults.Classes.Position.BottomRight;
            _snackBar.Configuration.RequireInteraction = true;


            if (!_eventHasSubscribers)
            {
                _hmAgentService.OnConnected += OnConnectedAgent;
                _hmAgentService.OnDisconnected += OnDisconnectedAgent;
                notifyEvents = new List<NotifyEvent>();
                _eventHasSubscribers = true;
                // The initial state comes from the service status, because a connect event raised
                // before subscription would never reach this component.
                IsConnected = _hmAgentService.GetStatus() == HubStatus.Online;
            }
        }

        /// <summary>
        /// Every event is marked read on each toggle, opening or closing, so the badge clears
        /// either way.
        /// </summary>
        private async Task OnOpenNotifyManager()
        {
            IsOpen = !IsOpen;
            notifyEvents.ForEach(x =>
            {
                x.isRead = true;
            });
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnConnectedAgent()
        {
            try
            {
                // The timestamp uses local time, and FormatNotifyText prints that time in the
                // snackbar text.
                var notifyEvent = new NotifyEvent
                {
                    eventTime = DateTime.Now,
                    eventType = "Service",
                    eventDescription = "Connected to MELTALIX Premium Partner Portal",
                    status = HealthStatus.Healthy,
                    isRead = false
                };
                IsConnected = true;
                notifyEvents.Add(notifyEvent);

                // The event is stored and IsConnected updated before popping out, so the state is
                // already recorded even if the IPC send throws.
                await PopOutNotify(notifyEvent);
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError("OnConnectedAgent Exception :" + ex.Message);
                // The exception is rethrown after logging, so it propagates to whatever invoked
                // the service's event.
                throw;
            }
        }
        private async Task PopOutNotify(NotifyEvent notifyEvent)
        {
            try
            {
                // The IPC send is awaited first. If it throws, no snackbar is shown and the
                // exception propagates.
                await _ipcServerService.SendNotifyEvent(notifyEvent);
                // Healthy maps to Success, Warning to Warning and Critical to Error. Any other
                // status is still sent over IPC but shows no snackbar.
                switch (notifyEvent.status)
                {
                    case HealthStatus.Healthy:
                        _snackBar.Add(FormatNotifyText(notifyEvent), Severity.Success);
                        break;
                    case HealthStatus.Warning:
                        _snackBar.Add(FormatNotifyText(notifyEvent), Severity.Warning);
                        break;
                    case HealthStatus.Critical:
                        _snackBar.Add(FormatNotifyText(notifyEvent), Severity.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("PopOutNotify Exception :" + ex.Message);
                throw;
            }

        }

        private async Task OnDisconnectedAgent()
        {
            try
            {
                // A disconnect is recorded as Critical, so PopOutNotify shows it as an Error
                // snackbar.
                var notifyEvent = new NotifyEvent
                {
                    eventTime = DateTime.Now,
                    eventType = "Service",
                    eventDescription = "Disconnected from MELTALIX Premium Partner Portal",
                    status = HealthStatus.Critical,
                    isRead = false
                };
                notifyEvents.Add(notifyEvent);
                IsConnected = false;
                await PopOutNotify(notifyEvent);
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError("OnDisconnectedAgent Exception :" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Detaches the handlers only if they were attached, so disposing twice or before
        /// initialization does nothing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_eventHasSubscribers)
            {
                _eventHasSubscribers = false;
                _hmAgentService.OnConnected -= OnConnectedAgent;
                _hmAgentService.OnDisconnected -= OnDisconnectedAgent;
            }

            await Task.CompletedTask;
        }

        private string FormatNotifyText(NotifyEvent notifyEvent)
        {
            // Produces "[time] description", with the time text formatted by PageHelper from
            // eventTime.
            return $"[{PageHelper.parseDateTimeToHourAndMinute(notifyEvent.eventTime)}] {notifyEvent.eventDescription}";
        }
    }

}
