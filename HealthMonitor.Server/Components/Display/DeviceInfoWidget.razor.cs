/*
 * Shows a label with a value, a loading state and an alignment. ShouldRender compares the loading
 * flag and value against snapshots from the last render and skips rendering when neither differs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HealthMonitor.Server.Components.Display;

public partial class DeviceInfoWidget
{
    [Parameter]
    public string Label { get; set; } = string.Empty;
    [Parameter]
    public string Value { get; set; } = string.Empty;
    [Parameter]
    public bool IsLoading { get; set; } = false;
    [Parameter]
    public Align ValueAlign { get; set; } = Align.Center;

    private bool _previousIsLoading = true;
    private string _previousValue = string.Empty;

    protected override bool ShouldRender()
    {
        // Changing only Label or ValueAlign does not cause a re-render.
        var shouldRender = _previousIsLoading != IsLoading || _previousValue != Value;
        // Snapshots update only when a render is allowed, so each check compares against what was
        // last rendered.
        if (shouldRender == true)
        {
            _previousIsLoading = IsLoading;
            _previousValue = Value;
        }

        return shouldRender;
    }

    private string GetAlignClass()
    {
        switch (ValueAlign)
        {
            case Align.Left:
                return "align-left";
            case Align.Center:
                return "align-center";
            case Align.Right:
                return "align-right";
            // Any other Align value, such as Justify, falls back to centered.
            default:
                return "align-center";
        }
    }
}
