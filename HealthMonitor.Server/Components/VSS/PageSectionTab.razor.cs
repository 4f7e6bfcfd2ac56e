/*
 * Adds in-page navigation sections for a device's status history once the tab first renders, and
 * keeps the tab refreshed on request from the UI service. It subscribes to the service's async
 * refresh event during initialization and unsubscribes on disposal, with a flag so each happens
 * once. Both the first render and each refresh request trigger the service's component refresh and
 * then re-render this tab.
 */
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Server.Components.VSS
{
    public partial class PageSectionTab : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<PageSectionTab> _logger { get; set; } = default!;
        [CascadingParameter]
        public VSSDevice vSSDevice { get; set; }
        [Inject] IUIService uiService { get; set; }
        [Parameter]
        new public RenderFragment? ChildContent { get; set; }
        [Parameter]
        public List<string> treeList { get; set; } = new();

        [Inject]
        private NavigationManager? _navigationManager { get; set; }
        /// <summary>
        /// Used only when non-null; if still unset at first render, no sections are added.
        /// </summary>
        public MudPageContentNavigation _contentNavigation;
        public bool _eventHasSubscribers = false;
        public bool FirstRender { get; set; } = true;

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            if (!_eventHasSubscribers)
            {
                uiService.AsyncUIRefreshRequested += ClearAllandRefresh;
                _eventHasSubscribers = true;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Sections are added on the first render only, so later renders never add
                // duplicates.
                if (firstRender)
                {
                    FirstRender = false;
                    if (_contentNavigation != null)
                    {
                        var DeviceStatus = new MudPageContentSection("Device Status History", "device-status");
                        _contentNavigation.AddSection(DeviceStatus, true);
                        // The NVR section appears only for devices that report an NVR health API.
                        if (vSSDevice.hasNVRHealthAPI)
                        {
                            _contentNavigation.AddSection("NVR Status History", "nvr-status", true);
                        }
                    }
                    await uiService.InvokeUIComponentRefreshAsync();
                    // Re-renders so the newly added sections show up.
                    await InvokeAsync(() => { StateHasChanged(); });
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a failed setup does not break the render
                // cycle.
                _logger.LogError(ex, "PageSectionTab OnAfterRenderAsync Exception :" + ex.Message);
            }
        }
        private async Task ClearAllandRefresh()
        {
            try
            {
                await uiService.InvokeUIComponentRefreshAsync();
                // InvokeAsync runs StateHasChanged on the renderer's dispatcher, since the event
                // may be raised off that context.
                await InvokeAsync(() => { StateHasChanged(); });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSServerDeviceTree Refresh Exception :" + ex.Message);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The flag makes repeated disposal a no-op.
            if (_eventHasSubscribers)
            {
                uiService.AsyncUIRefreshRequested -= ClearAllandRefresh;
                _eventHasSubscribers = false;
            }
            await Task.CompletedTask;
        }
    }
}
