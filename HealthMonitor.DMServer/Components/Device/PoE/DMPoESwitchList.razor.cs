/*
 * Serves the /PoESwitchList page by rendering one child component, PoESwitchList from the
 * HealthMonitor.Server namespace, and passes it no parameters.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace HealthMonitor.DMServer.Components.Device.PoE
{
    [Route("/PoESwitchList")]
    public class DMPoESwitchList : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<DMPoESwitchList> _logger { get; set; }
        [Inject] NavigationManager _navigationManager { get; set; }
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
            }
            catch (Exception ex)
            {
                // The message is added to the text as well as passed as the exception, so it shows
                // even where the log output omits exception details.
                _logger.LogError(ex, "DMPoESwitchList OnAfterRenderAsync Exception :" + ex.Message);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder) 
        {
            // Sequence number 0 marks this frame for render diffing; a constant is enough because
            // the tree never changes shape.
            __builder.OpenComponent<HealthMonitor.Server.Components.Device.PoE.PoESwitchList>(0);
            __builder.CloseComponent();
        }
    }

}
