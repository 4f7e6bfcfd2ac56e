/*
 * Renders the body of a device tooltip. It draws a MudScrollbar that styles the scrollbars of
 * elements matching ".tooltip-device", then a MudStack with that class that lists the device's
 * fields. BuildRenderTree reads Device on every render and hands each field to BuildDeviceField.
 * That method draws one padded paper with a transparent background, holding a label line and a
 * value line. Name, IP and model are always listed; recording state and version appear only when
 * they are non-empty.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using MudExtensions;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Components.VSS.DeviceTree
{
    public class VSSDeviceTooltip : ComponentBase
    {
        [Inject]
        private NavigationManager _navigationManager { get; set; }

        /// <summary>
        /// Its members are read directly while rendering, so it has to be supplied before the
        /// component first renders.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public VSSDevice Device { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudScrollbar>(0);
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
            // Each field keeps a fixed sequence number from 11 to 15, even when an optional field
            // is skipped. This lets the render diff pair each field with the same field from the
            // previous render.
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content =>
            {
                BuildDeviceField(content, 11, () => Device.name, Device.name);
                BuildDeviceField(content, 12, () => Device.ip, Device.ip);
                BuildDeviceField(content, 13, () => Device.model, Device.model);

                if (!string.IsNullOrEmpty(Device.isRecording))
                {
                    // The raw recording value goes through VSSHelper.GetRecordingDisplayName for
                    // display. The expression still points at isRecording, so the label is taken
                    // from that property.
                    BuildDeviceField(content, 14, () => Device.isRecording, VSSHelper.GetRecordingDisplayName(Device.isRecording));
                }

                if (!string.IsNullOrEmpty(Device.version))
                {
                    BuildDeviceField(content, 15, () => Device.version, Device.version);
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The sequence is the number the caller reserves for this field. The expression supplies
        /// only the label and value supplies the shown text, so the two can differ.
        /// </summary>
        private static void BuildDeviceField(RenderTreeBuilder builder, int sequence, Expression<Func<string>> field, string value)
        {
            // The region gives each call its own sequence-number scope. Every field can then reuse
            // the numbers 0 to 17 inside it without clashing with the other fields or the caller's
            // numbers.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Class", "pa-2");
            builder.AddComponentParameter(2, "Elevation", 0);
            builder.AddComponentParameter(3, "Style", "background-color: inherit");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(5);
                paper.AddComponentParameter(6, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(7);
                    stack.AddComponentParameter(8, "Typo", Typo.subtitle2);
                    stack.AddComponentParameter(9, "Align", Align.Left);
                    stack.AddComponentParameter(10, "ChildContent", (RenderFragment)(label =>
                    {
                        // DisplayName builds the label from the property the expression points at,
                        // using that member's display metadata or else its name.
                        label.OpenComponent<DisplayName<string>>(11);
                        label.AddComponentParameter(12, "For", field);
                        label.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(13);
                    stack.AddComponentParameter(14, "Typo", Typo.subtitle2);
                    stack.AddComponentParameter(15, "Align", Align.Left);
                    stack.AddComponentParameter(16, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(17, value);
                    }));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
