/*
 * Turns a status code string into a MudBlazor chip, matching Status exactly and case-sensitively.
 * OFFLINE and ONLINE get an icon chip in error or success colour. The other known codes get a
 * label chip whose CSS class marks their group (health, camera, server or cyber), with bold text
 * from GetDisplayName. Any other value, including the empty default, shows a tag-unknown chip
 * reading Unknown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Server.Components.Composite;

public class TagSystemEventStatus : ComponentBase
{
    [Inject]
    NavigationManager _navigationManager { get; set; }

    [Parameter]
    public string Status { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // For example, "DISK_FULL" falls in the server group, so the chip gets the class
        // tag-server and the text Disk full. The lower-case "disk_full" matches nothing and shows
        // Unknown.
        switch (Status)
        {
            case "OFFLINE":
                BuildStateChip(builder, "fas fa-times", Color.Error, "OFFLINE");
                break;
            case "ONLINE":
                BuildStateChip(builder, "fas fa-check", Color.Success, "ONLINE");
                break;
            case "CAMERA_ONLINE":
            case "SERVER_ONLINE":
                BuildLabelChip(builder, "tag-health", GetDisplayName());
                break;
            case "CAMERA_OFFLINE":
            case "RECORDING_ERROR":
            case "FIRMWARE_UPDATE_FAILED":
                BuildLabelChip(builder, "tag-camera", GetDisplayName());
                break;
            case "NVR_POE_ERROR":
            case "SERVER_OFFLINE":
            case "SERVER_CPU_HIGH":
            case "DISK_FULL":
            case "DISK_FAILED":
            case "SMART_ERROR":
            case "SERVER_MEMORY_HIGH":
            case "NETWORK_HIGH":
                BuildLabelChip(builder, "tag-server", GetDisplayName());
                break;
            case "SERVER_LOGIN_FAILED":
            case "NETWORK_SESSION_HIGH":
                BuildLabelChip(builder, "tag-cyber", GetDisplayName());
                break;
            default:
                BuildLabelChip(builder, "tag-unknown", "Unknown");
                break;
        }
    }

    /// <summary>
    /// The sequence numbers here (0 to 6) and in BuildLabelChip (10 to 17) do not overlap. So when
    /// Status moves between an icon code and a label code, the diff treats the two chips as
    /// different frames.
    /// </summary>
    private static void BuildStateChip(RenderTreeBuilder builder, string icon, Color color, string text)
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(3, "Color", (Color?)color);
        builder.AddComponentParameter(4, "Variant", (Variant?)Variant.Text);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(6, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The display name sits in a b element inside MudText, which gives bold text in a label chip
    /// styled by cssClass.
    /// </summary>
    private static void BuildLabelChip(RenderTreeBuilder builder, string cssClass, string displayName)
    {
        builder.OpenComponent<MudChip<string>>(10);
        builder.AddComponentParameter(11, "Label", (bool?)true);
        builder.AddComponentParameter(12, "Class", cssClass);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(chip =>
        {
            chip.OpenComponent<MudText>(14);
            chip.AddAttribute(15, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenElement(16, "b");
                text.AddContent(17, displayName);
                text.CloseElement();
            }));
            chip.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A code must be listed both here and in the BuildRenderTree switch. A code added only here
    /// still shows Unknown. A code added only there shows Unknown in its group's style.
    /// </summary>
    private string GetDisplayName()
    {
        var displayName = Status switch
        {
            "OFFLINE" => "OFFLINE",
            "ONLINE" => "ONLINE",

            //camera
            "CAMERA_OFFLINE" => "Camera offline",
            "CAMERA_ONLINE" => "Camera online",
            "SERVER_ONLINE" => "Server online",
            "RECORDING_ERROR" => "Record error",
            "FIRMWARE_UPDATE_FAILED" => "Firmware update failed",

            //server
            "SERVER_OFFLINE" => "Server offline",
            "DISK_FULL" => "Disk full",
            "DISK_FAILED" => "Disk failed",
            "NVR_POE_ERROR" => "NVR PoE error",
            "SERVER_CPU_HIGH" => "Server CPU too high",
            "SERVER_MEMORY_HIGH" => "Server memory too high",
            "NETWORK_HIGH" => "Server network too high",
            "SMART_ERROR" => "S.M.A.R.T. Error",

            //cyber
            "SERVER_LOGIN_FAILED" => "Server login failed",
            "NETWORK_SESSION_HIGH" => "Network session too high",

            _ => "Unknown"
        };

        return displayName;
    }
}
