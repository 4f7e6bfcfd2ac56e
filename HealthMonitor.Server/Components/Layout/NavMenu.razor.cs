/*
 * Code-behind for the navigation menu component, which gets the navigation manager by injection
 * and reads the version of the running assembly.
 */
using Microsoft.AspNetCore.Components;
using System;

namespace HealthMonitor.Server.Components.Layout
{
    public partial class NavMenu : ComponentBase
    {
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }

        private readonly string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
    }
}
