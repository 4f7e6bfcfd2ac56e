/*
 * Renders a dense app bar with elevation 1 holding a drawer-toggle icon button, a bold title, a
 * spacer and the service settings menu icon, in that order. The component keeps no drawer state of
 * its own. The parent passes DrawerOpen in to pick the button's icon and receives clicks through
 * OnDrawerToggle, so the icon changes only after the parent updates DrawerOpen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;




namespace HealthMonitor.Server.Components.Layout;

public class AppBarComponent : ComponentBase
{
    /// <summary>
    /// Used only to choose which icon the toggle button shows; nothing in this component changes
    /// it.
    /// </summary>
    [Parameter]
    public bool DrawerOpen { get; set; }

    /// <summary>
    /// Invoked on each click of the toggle button, wrapped as a mouse-event callback with this
    /// component as receiver.
    /// </summary>
    [Parameter]
    public EventCallback OnDrawerToggle { get; set; }


    [Inject]
    private NavigationManager _navigationManager { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The integer arguments are sequence numbers the renderer diffs on; each call site keeps
        // its own fixed number, so new elements need fresh numbers rather than renumbering
        // existing ones.
        __builder.OpenComponent<MudBlazor.MudAppBar>(0);
        __builder.AddComponentParameter(1, "Elevation", 1);
        __builder.AddComponentParameter(2, "Dense", true);
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudIconButton>(4);
            // Picks one of two inline SVG path strings by DrawerOpen, so the open and closed
            // drawer states show different icons.
            __builder2.AddComponentParameter(5, "Icon", (this.DrawerOpen ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 18h13v-2H3v2zm0-5h10v-2H3v2zm0-7v2h13V6H3zm18 9.59L17.42 12 21 8.41 19.59 7l-5 5 5 5L21 15.59z\"/>" : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z\"/>"));
            __builder2.AddComponentParameter(6, "Color", MudBlazor.Color.Inherit);
            __builder2.AddComponentParameter(7, "Edge", MudBlazor.Edge.Start);
            __builder2.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnDrawerToggle));
            __builder2.AddComponentParameter(9, "aria-label", "Toggle navigation drawer");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\r\n    ");
            __builder2.OpenComponent<MudBlazor.MudText>(11);
            __builder2.AddComponentParameter(12, "Typo", MudBlazor.Typo.subtitle1);
            __builder2.AddAttribute(13, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(14, "<b>Health Monitoring</b>");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(15, "\r\n    ");
            // The spacer takes up the free width, pushing the settings menu icon to the far end of
            // the bar.
            __builder2.OpenComponent<MudBlazor.MudSpacer>(16);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(17, "\r\n    ");
            __builder2.OpenComponent<HealthMonitor.Server.Components.Setting.ServiceSettingMenuIcon>(18);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
