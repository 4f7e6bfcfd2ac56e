/*
 * Code-behind for a device tree item's tooltip, which takes its device from the parent as a
 * parameter and injects the navigation manager.
 */
using Microsoft.AspNetCore.Components;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Server.Components.Layout
{
    public partial class VSSServerDeviceTreeItemTooltip : ComponentBase
    {
        [Inject] private NavigationManager _navigationManager { get; set; }

        [Parameter] public VSSDevice vSSDevice { get; set; }
    }
}
