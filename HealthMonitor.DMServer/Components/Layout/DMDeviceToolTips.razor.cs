/*
 * Renders the body of a device tooltip as a scrollable column of label/value rows. The component
 * emits a MudScrollbar aimed at the "tooltip-device" class, then a MudStack with that class. The
 * stack holds eight rows: five from the bound device's device_info and three from its
 * device_status. Each row is built by RenderInfoRow, which takes a member expression for the label
 * and the already-read string for the value.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using MudExtensions;

namespace HealthMonitor.DMServer.Components.Layout;

public class DMDeviceToolTips : ComponentBase {
    [Parameter]
    public Meltalix.Shared.Data.Data.DMDevice dMDevice { get; set; }
    [Inject] private NavigationManager _navigationManager { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<MudScrollbar>(0);
        // The selector matches the Class set on the MudStack below, so the thin scrollbar styling
        // applies to that stack; both strings must change together.
        builder.AddComponentParameter(1, "Selector", ".tooltip-device");
        builder.AddComponentParameter(2, "Width", 4);
        builder.AddComponentParameter(3, "Color", "#474747");
        builder.AddComponentParameter(4, "BorderRadius", 2);
        builder.AddComponentParameter(5, "TrackColor", Color.Inherit.ToDescriptionString());
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n");
        builder.OpenComponent<MudStack>(7);
        builder.AddComponentParameter(8, "Class", "tooltip-device");
        builder.AddComponentParameter(9, "Spacing", 0);
        // This fragment dereferences dMDevice, device_info and device_status when it renders, so
        // all three must be non-null by then.
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => {
            // The lambda names the member for the label, and the second argument is the value
            // shown beside it.
            RenderInfoRow(content, 11, () => dMDevice.device_info.d_hostname, dMDevice.device_info.d_hostname);
            RenderInfoRow(content, 12, () => dMDevice.device_info.d_ip, dMDevice.device_info.d_ip);
            RenderInfoRow(content, 13, () => dMDevice.device_info.d_mac, dMDevice.device_info.d_mac);
            RenderInfoRow(content, 14, () => dMDevice.device_info.d_model, dMDevice.device_info.d_model);
            RenderInfoRow(content, 15, () => dMDevice.device_info.d_fw, dMDevice.device_info.d_fw);
            RenderInfoRow(content, 16, () => dMDevice.device_status.connect_status, dMDevice.device_status.connect_status);
            RenderInfoRow(content, 17, () => dMDevice.device_status.action_status, dMDevice.device_status.action_status);
            RenderInfoRow(content, 18, () => dMDevice.device_status.auth_status, dMDevice.device_status.auth_status);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one row as a MudPaper holding a stack of two MudText lines: the field's display name,
    /// then the value.
    /// </summary>
    private static void RenderInfoRow(RenderTreeBuilder builder, int sequence, Expression<Func<string>> field, string value) {
        // The region gives each call its own sequence-number scope, so the fixed numbers 0 to 17
        // can repeat across all eight rows without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-2");
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddComponentParameter(3, "Style", " background-color: inherit ");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper => {
            paper.OpenComponent<MudStack>(5);
            paper.AddComponentParameter(6, "ChildContent", (RenderFragment)(stack => {
                stack.OpenComponent<MudText>(7);
                stack.AddComponentParameter(8, "Typo", Typo.subtitle2);
                stack.AddComponentParameter(9, "Align", Align.Left);
                stack.AddComponentParameter(10, "ChildContent", (RenderFragment)(label => {
                    label.OpenComponent<DisplayName<string>>(11);
                    // DisplayName reads the member named in the expression and shows its display
                    // attribute name, or else the member name.
                    label.AddComponentParameter(12, "For", field);
                    label.CloseComponent();
                }));
                stack.CloseComponent();
                stack.OpenComponent<MudText>(13);
                stack.AddComponentParameter(14, "Typo", Typo.subtitle2);
                stack.AddComponentParameter(15, "Align", Align.Left);
                // A null value renders as empty text.
                stack.AddComponentParameter(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, value)));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
