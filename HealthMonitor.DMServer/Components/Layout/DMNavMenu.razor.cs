/*
 * Renders the server UI's side navigation panel as a vertical MudBlazor stack: a device tree on
 * top, a divider, then a rounded, scrollable nav menu. The menu holds a link to the PoE switch
 * list, a disabled report link, a divider and a disabled entry showing the running assembly's
 * version. The render tree is built by hand in BuildRenderTree, and every link label goes through
 * NavText so all labels share one subtitle style.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Web;

namespace HealthMonitor.DMServer.Components.Layout
{
    public class DMNavMenu : ComponentBase
    {
        /// <summary>
        /// Inline SVG markup passed as the Icon parameter of the switch-list link.
        /// </summary>
        private const string SwitchIcon = "\r\n<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 640 512\"><!--!Font Awesome Free 6.5.2 by @fontawesome - https://fontawesome.com License - https://fontawesome.com/license/free Copyright 2024 Fonticons, Inc.--><path d=\"M256 64H384v64H256V64zM240 0c-26.5 0-48 21.5-48 48v96c0 26.5 21.5 48 48 48h48v32H32c-17.7 0-32 14.3-32 32s14.3 32 32 32h96v32H80c-26.5 0-48 21.5-48 48v96c0 26.5 21.5 48 48 48H240c26.5 0 48-21.5 48-48V368c0-26.5-21.5-48-48-48H192V288H448v32H400c-26.5 0-48 21.5-48 48v96c0 26.5 21.5 48 48 48H560c26.5 0 48-21.5 48-48V368c0-26.5-21.5-48-48-48H512V288h96c17.7 0 32-14.3 32-32s-14.3-32-32-32H352V192h48c26.5 0 48-21.5 48-48V48c0-26.5-21.5-48-48-48H240zM96 448V384H224v64H96zm320-64H544v64H416V384z\"/></svg>\r\n";

        /// <summary>
        /// Inline SVG markup used as the Icon parameter of the report link.
        /// </summary>
        private const string ReportIcon = "\r\n<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\"><!--!Font Awesome Free 6.5.2 by @fontawesome - https://fontawesome.com License - https://fontawesome.com/license/free Copyright 2024 Fonticons, Inc.--><path d=\"M75 75L41 41C25.9 25.9 0 36.6 0 57.9V168c0 13.3 10.7 24 24 24H134.1c21.4 0 32.1-25.9 17-41l-30.8-30.8C155 85.5 203 64 256 64c106 0 192 86 192 192s-86 192-192 192c-40.8 0-78.6-12.7-109.7-34.4c-14.5-10.1-34.4-6.6-44.6 7.9s-6.6 34.4 7.9 44.6C151.2 495 201.7 512 256 512c141.4 0 256-114.6 256-256S397.4 0 256 0C185.3 0 121.3 28.7 75 75zm181 53c-13.3 0-24 10.7-24 24V256c0 6.4 2.5 12.5 7 17l72 72c9.4 9.4 24.6 9.4 33.9 0s9.4-24.6 0-33.9l-65-65V152c0-13.3-10.7-24-24-24z\"/></svg>\r\n";

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private NavigationManager _navigationManager { get; set; }

        string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); 

        protected override void OnInitialized()
        {
            base.OnInitialized();
         
        }

        /// <summary>
        /// Blazor's diff uses each call's hard-coded sequence number to match frames between
        /// renders. The numbers must stay fixed per call site and rise in source order, so gaps
        /// such as 15 to 20 are harmless. Reusing or reordering them while editing would break the
        /// diff.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Spacing", 1);
            // Each ChildContent lambda gets its own builder when the parent component renders it.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<DMDeviceTree>(3);
                stack.CloseComponent();
                stack.AddMarkupContent(4, "\r\n    ");
                stack.OpenComponent<MudDivider>(5);
                stack.CloseComponent();
                stack.AddMarkupContent(6, "\r\n    ");
                stack.OpenComponent<MudNavMenu>(7);
                stack.AddComponentParameter(8, "Rounded", true);
                // mt-2 adds a top margin under the divider, and overflow-y-scroll lets a long menu
                // scroll inside the panel.
                stack.AddComponentParameter(9, "Class", "mt-2 overflow-y-scroll");
                stack.AddAttribute(10, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MudNavLink>(11);
                    menu.AddComponentParameter(12, "Icon", SwitchIcon);
                    menu.AddComponentParameter(13, "Href", "/PoESwitchList");
                    menu.AddComponentParameter(14, "IconColor", Color.Info);
                    menu.AddAttribute(15, "ChildContent", NavText("PoE Switch List"));
                    menu.CloseComponent();
                    menu.AddMarkupContent(20, "\r\n        ");

                    menu.OpenComponent<MudNavLink>(21);
                    menu.AddComponentParameter(22, "Icon", ReportIcon);
                    menu.AddComponentParameter(23, "Href", "/Report/Explore");
                    menu.AddComponentParameter(24, "IconColor", Color.Info);
                    // Disabled keeps the link and its icon visible, but it is not clickable, so
                    // its Href is not followed.
                    menu.AddComponentParameter(25, "Disabled", true);
                    menu.AddAttribute(26, "ChildContent", NavText("Report"));
                    menu.CloseComponent();
                    menu.AddMarkupContent(31, "\r\n       \r\n        ");

                    menu.OpenComponent<MudDivider>(32);
                    menu.CloseComponent();
                    menu.AddMarkupContent(33, "\r\n        ");

                    // With no Href and Disabled set, this entry only acts as a label for the
                    // version text.
                    menu.OpenComponent<MudNavLink>(34);
                    menu.AddComponentParameter(35, "Disabled", true);
                    menu.AddAttribute(36, "ChildContent", NavText("v" + version));
                    menu.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps a string in a RenderFragment that renders MudText with subtitle1 typography. Its
        /// sequence numbers restart at 0 because each fragment has its own sequence space.
        /// </summary>
        private static RenderFragment NavText(string text) => content =>
        {
            content.OpenComponent<MudText>(0);
            content.AddComponentParameter(1, "Typo", Typo.subtitle1);
            content.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(3, text)));
            content.CloseComponent();
        };
    }
}
