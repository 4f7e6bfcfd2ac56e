/*
 * Size strings for a loading placeholder, both defaulting to "100%".
 */
using Microsoft.AspNetCore.Components;

namespace HealthMonitor.Server.Components.Display;

public partial class SkeletonLoading
{
    [Parameter]
    public string height { get; set; } = "100%";
    [Parameter]
    public string width { get; set; } = "100%";
}
