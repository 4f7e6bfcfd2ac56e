// Stands in for the MudExtensions package (CodeBeam.MudBlazor.Extensions): MudScrollbar, which styles
// the scrollbars of the elements that match Selector.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace MudExtensions;

/// <summary>
/// Renders a style element with ::-webkit-scrollbar rules for Selector. Color and TrackColor take
/// a CSS colour or a MudBlazor colour name (Color.X.ToDescriptionString()), which is read from the
/// theme's palette variables.
/// </summary>
public class MudScrollbar : ComponentBase
{
    /// <summary>CSS selector of the scrolling elements; several may be given, comma separated. Empty styles every scrollbar.</summary>
    [Parameter] public string Selector { get; set; }

    /// <summary>Width of a vertical scrollbar in pixels.</summary>
    [Parameter] public int Width { get; set; } = 8;

    /// <summary>Extra declarations for the scrollbar itself, e.g. "height:8px;" for horizontal ones.</summary>
    [Parameter] public string Style { get; set; }

    /// <summary>Colour of the thumb.</summary>
    [Parameter] public string Color { get; set; }

    /// <summary>Corner radius of the thumb in pixels.</summary>
    [Parameter] public int BorderRadius { get; set; }

    /// <summary>Colour of the track.</summary>
    [Parameter] public string TrackColor { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "style");
        builder.AddMarkupContent(1, BuildCss());
        builder.CloseElement();
    }

    private string BuildCss()
    {
        var selectors = string.IsNullOrWhiteSpace(Selector)
            ? new[] { "" }
            : Selector.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        string Rule(string pseudo, string body) =>
            string.Join(",", selectors.Select(s => s + pseudo)) + "{" + body + "}";

        var thumb = $"border-radius:{BorderRadius}px;";
        var thumbColor = ToCssColor(Color);
        if (thumbColor != null)
            thumb += $"background:{thumbColor};";

        var trackColor = ToCssColor(TrackColor);
        var css = Rule("::-webkit-scrollbar", $"width:{Width}px;{Style}") + Rule("::-webkit-scrollbar-thumb", thumb);
        if (trackColor != null)
            css += Rule("::-webkit-scrollbar-track", $"background:{trackColor};");
        return css;
    }

    /// <summary>
    /// A MudBlazor colour name becomes its palette variable; "inherit" and "transparent" are CSS
    /// keywords already and anything else is taken as CSS. Default (or nothing) sets no colour.
    /// </summary>
    internal static string ToCssColor(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        foreach (var color in Enum.GetValues<MudBlazor.Color>())
        {
            var name = color.ToDescriptionString();
            if (!string.Equals(value, name, StringComparison.OrdinalIgnoreCase))
                continue;
            return color switch
            {
                MudBlazor.Color.Default => null,
                MudBlazor.Color.Inherit or MudBlazor.Color.Transparent => name,
                _ => $"var(--mud-palette-{name})"
            };
        }
        return value;
    }
}
