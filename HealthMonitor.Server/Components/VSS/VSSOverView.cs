/*
 * Shows a dashboard with two summary cards, one for servers and one for cameras, built from
 * statistics that the VSS service returns for the local device tree. On initialization the
 * component subscribes Refresh to two service events, loads the tree, turns it into a VSSDevice
 * and fetches stats for it. Each event reruns that load and re-renders, and DisposeAsync removes
 * both subscriptions. The first render shows pulse skeletons; OnAfterRenderAsync then clears
 * FirstRender so the next render shows the counts. Clicking a total or a status tile opens
 * VSSDeviceDialog with that card's device type and filter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using MudBlazor.Utilities;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Services;
using HealthMonitor.Server.Components.LocalSystem.Dialog;
using HealthMonitor.Shared.Service;

namespace HealthMonitor.Server.Components.VSS
{
    /// <summary>
    /// Builds its markup by hand in BuildRenderTree, so the component keeps its state in plain
    /// properties that Refresh and OnInitializedAsync overwrite.
    /// </summary>
    public class VSSOverView : ComponentBase, IAsyncDisposable
    {
        #region Inject
        [Inject]
        private ILogger<VSSOverView> _logger { get; set; } = default!;
        [Inject]
        private HealthMonitor.Server.Configuration.IConfigManager configManager { get; set; } = default!;
        [Inject]
        private IVSSService vSSService { get; set; } = default!;
        [Inject]
        private IDialogService DialogService { get; set; } = default!;
        [Inject]
        private IUIService uiService { get; set; } = default!;
        [Inject] private NavigationManager _navigationManager { get; set; }
        #endregion

        #region Public Params
        public Meltalix.Shared.Data.Data.HMdeviceTreeResp hMdeviceTreeResp { get; set; }
        public VSSDevice localVSS { get; set; }
        public DeviceExtendInfo respStats { get; set; }
        /// <summary>
        /// Records whether Refresh is attached to the two events, so initialization subscribes at
        /// most once and DisposeAsync detaches only what was attached.
        /// </summary>
        public bool _eventHasSubscribers = false;
        #endregion

        #region Component LifeCycle
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            if (!_eventHasSubscribers)
            {
                // The handlers are attached before the load, so they stay attached even if the
                // load below throws, and a later event can still fill in the data.
                vSSService.AsyncLocalVSSRefreshRequested += Refresh;
                uiService.AsyncUIRefreshRequested += Refresh;
                _eventHasSubscribers = true;
                try
                {
                    // The tree has to come first because GetStats takes the VSSDevice built from
                    // it.
                    hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
                    // The list holds only the root device name.
                    treeList = new List<string>() { hMdeviceTreeResp.name };
                    // Copies the tree root field by field into the VSSDevice shape that GetStats
                    // expects.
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
                }
                catch (Exception x)
                {
                    _logger.LogError(x, "VSSOverView OnInitializedAsync Exception :" + x.Message);
                }
             }
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Only the first render matters: FirstRender goes false and StateHasChanged queues
                // a render in which RenderCardBody draws real content instead of skeletons.
                if(firstRender)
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
                _logger.LogError(e, "VSSOverView OnAfterRenderAsync Exception :" + e.Message);
            }
        }
        public async ValueTask DisposeAsync()
        {
            // Unsubscribing stops the services from calling Refresh on a disposed component.
            if (_eventHasSubscribers)
            {
                vSSService.AsyncLocalVSSRefreshRequested -= Refresh;
                uiService.AsyncUIRefreshRequested -= Refresh;
                _eventHasSubscribers = false;
            }
            // No asynchronous cleanup is needed; this only satisfies the ValueTask signature.
            await Task.CompletedTask;
        }
        #endregion

        #region Layout
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nesting is container, then grid, then one grid item per card. Each RenderFragment
            // lambda gets its own builder, so sequence numbers only have to be unique within each
            // lambda.
            builder.OpenComponent<MudContainer>(0);
            builder.AddComponentParameter(1, "MaxWidth", MaxWidth.False);
            builder.AddComponentParameter(2, "Class", "pa-2");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(containerBuilder =>
            {
                containerBuilder.OpenComponent<MudGrid>(4);
                containerBuilder.AddComponentParameter(5, "Spacing", 3);
                containerBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(gridBuilder =>
                {
                    // Each count falls back to 0 while respStats is null. For example, before
                    // stats arrive the server card shows a total of 0 with Online 0 and Offline 0.
                    RenderDeviceCard(gridBuilder, "Server", VSSDeviceType.Server, respStats?.serverCount ?? 0,
                        ("online-card", "Online", DeviceFilterType.Online, respStats?.connectedServerCount ?? 0),
                        ("offline-card", "Offline", DeviceFilterType.Offline, respStats?.disconnectedServerCount ?? 0));
                    // The camera card passes a third tuple, so it gets a Recording tile as well as
                    // Online and Offline.
                    RenderDeviceCard(gridBuilder, "Camera", VSSDeviceType.Camera, respStats?.deviceCount ?? 0,
                        ("online-card", "Online", DeviceFilterType.Online, respStats?.connectedDeviceCount ?? 0),
                        ("offline-card", "Offline", DeviceFilterType.Offline, respStats?.disconnectedDeviceCount ?? 0),
                        ("recording-card", "Recording", DeviceFilterType.Recording, respStats?.recordingDeviceCount ?? 0));
                }));
                containerBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Counts are typed object so they go straight into AddContent as text. The params tuples
        /// decide how many status tiles the card has and which filter each tile uses.
        /// </summary>
        private void RenderDeviceCard(RenderTreeBuilder builder, string title, VSSDeviceType deviceType, object totalCount,
            params (string CssClass, string Title, DeviceFilterType Filter, object Count)[] statusCards)
        {
            builder.OpenComponent<MudItem>(0);
            // The item spans all 12 columns on extra-small screens and half the width from md
            // upward, so the two cards sit side by side there.
            builder.AddComponentParameter(1, "xs", 12);
            builder.AddComponentParameter(2, "md", 6);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                itemBuilder.OpenComponent<MudCard>(4);
                itemBuilder.AddComponentParameter(5, "Class", "simple-card");
                itemBuilder.AddComponentParameter(6, "Elevation", 1);
                itemBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(cardBuilder =>
                {
                    cardBuilder.OpenComponent<MudCardContent>(8);
                    cardBuilder.AddComponentParameter(9, "Class", "pa-4");
                    cardBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(contentBuilder =>
                        RenderCardBody(contentBuilder, title, deviceType, totalCount, statusCards)));
                    cardBuilder.CloseComponent();
                }));
                itemBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderCardBody(RenderTreeBuilder builder, string title, VSSDeviceType deviceType, object totalCount,
            (string CssClass, string Title, DeviceFilterType Filter, object Count)[] statusCards)
        {
            // While FirstRender is true, a 120px skeleton replaces the whole card body and nothing
            // is clickable.
            if (FirstRender)
            {
                builder.OpenComponent<MudSkeleton>(0);
                builder.AddComponentParameter(1, "Animation", Animation.Pulse);
                builder.AddComponentParameter(2, "Height", "120px");
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-layout");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-header-simple");
            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(9, "Class", "card-title-simple");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(11, title)));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(12);
            builder.AddComponentParameter(13, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(14, "Class", "total-count-simple");
            // Clicking the total opens the dialog with the All filter for this card's device type.
            builder.AddComponentParameter(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDialog(deviceType, DeviceFilterType.All)));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(17, totalCount)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "status-row-simple");
            // Each iteration reuses sequence numbers 20–26, which Blazor accepts inside loops.
            // Because a foreach variable is new for every iteration, each tile's click lambda
            // captures its own filter.
            foreach (var statusCard in statusCards)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", $"status-card {statusCard.CssClass}");
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDialog(deviceType, statusCard.Filter)));
                // The tile header is added as a raw markup block built from the tuple's title.
                builder.AddMarkupContent(23, $"<div class=\"status-header\"><span class=\"status-title\">{statusCard.Title}</span></div>");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "status-number-large");
                // The count goes in as content, so a value of 0 shows as "0".
                builder.AddContent(26, statusCard.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        #endregion

        #region Public Funcs
        /// <summary>
        /// Refresh reruns the same load as initialization, and any exception is logged instead of
        /// thrown.
        /// </summary>
        private async Task Refresh()
        {
            try
            {
                hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
                treeList = new List<string>() { hMdeviceTreeResp.name };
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
                // StateHasChanged runs through InvokeAsync because event handlers may run outside
                // the renderer's synchronization context.
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception x)
            {
                _logger.LogError(x, "VSSOverView Refresh Exception :" + x.Message);
            }
        }
        /// <summary>
        /// Starts true so the first render draws skeletons; OnAfterRenderAsync sets it false.
        /// </summary>
        public bool FirstRender { get; set; } = true;
        private async Task OpenDialog(VSSDeviceType deviceType, DeviceFilterType filterType)
        {
            // The dialog closes on Escape, has no header and stretches to the full extra-small
            // width.
            var options = new DialogOptions() { CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true, NoHeader = true,CloseButton = true};
            VSSDevice device = new VSSDevice();
            // The dialog gets the chosen device type and filter, with noDialog set to false.
            var parameters = new DialogParameters<VSSDeviceDialog>
            {
                { x => x.selectedDeviceType, deviceType },
                { x => x.filterType, filterType },
                { x => x.noDialog, false }
            };
            
            // The method awaits only the showing of the dialog, not its closing, so it returns
            // while the dialog stays open.
            var dialog = await DialogService.ShowAsync<VSSDeviceDialog>("Device Information", parameters, options);
         
        }
        /// <summary>
        /// Set to a one-element list with the root name on every successful load.
        /// </summary>
        public List<string> treeList { get; set; } = new List<string>();
        #endregion
    }
}
