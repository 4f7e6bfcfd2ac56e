// Stands in for the MudExtensions package (CodeBeam.MudBlazor.Extensions): MudColorProvider, which
// tells the browser whether the page is dark or light.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MudExtensions;

/// <summary>
/// Sets the page's color-scheme, so the browser's own parts (native scrollbars, date and select
/// controls) follow the MudBlazor theme's dark or light mode.
/// </summary>
public class MudColorProvider : ComponentBase
{
    [Parameter] public bool DarkMode { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "style");
        builder.AddMarkupContent(1, $":root{{color-scheme:{(DarkMode ? "dark" : "light")};}}");
        builder.CloseElement();
    }
}
