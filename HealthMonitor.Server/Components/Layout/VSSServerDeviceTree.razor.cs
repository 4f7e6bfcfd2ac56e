/*
 * A Blazor component that shows the local server as a one-node tree with its child devices
 * underneath, a search box that filters those children, and a hover menu with the server's
 * details. On initialization it subscribes to the VSS service's local refresh event and starts a
 * background load of the server's device tree; both paths store the response in hMdeviceTreeResp,
 * rebuild treeList and the page title, then re-render through InvokeAsync. Rendering is written by
 * hand in BuildRenderTree and split into small RenderFragment methods that read the shared
 * response, searchTerm and _isLoading fields. Clicking the server opens a history dialog, and
 * DisposeAsync removes the event handler.
 */
using System.Linq.Expressions;
using HealthMonitor.Server.Components.VSS;
using HealthMonitor.Server.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudExtensions;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;

namespace HealthMonitor.Server.Components.Layout;

/// <summary>
/// The markup is built directly in C# rather than from a Razor template, so sequence numbers in
/// each builder are fixed literals that Blazor uses to diff renders.
/// </summary>
public class VSSServerDeviceTree : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// SVG path markup used as the search field's adornment icon.
    /// </summary>
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// Used as the server item's icon when the response reports connected; DisconnectedIcon is used
    /// otherwise.
    /// </summary>
    private const string ConnectedIcon = "\r\n<svg width=\"24\" height=\"24\" viewBox=\"0 0 48 48\" \r\n    xmlns=\"http://www.w3.org/2000/svg\">\r\n    <path d=\"M19.8682 10H8V13H21.4341L19.8682 10Z\"  />\r\n    <path d=\"M8 16V38H40V16H23H8Z\" />\r\n</svg>\r\n\r\n\r\n";

    private const string DisconnectedIcon = "\r\n<svg width=\"24\" height=\"24\" viewBox=\"0 0 48 48\" \r\n    xmlns=\"http://www.w3.org/2000/svg\">\r\n    <path d=\"M12.0471 17H14.4324H38.8696L39 14H23L19.8682 10H8V15V34.4959L11.5095 19.3239L12.0471 17Z\"  />\r\n    <path d=\"M38.7391 20H14.4324L10.5 37H38L42 20H38.7391Z\" />\r\n</svg>\r\n";

    [Inject]
    private ILogger<VSSServerDeviceTree> _logger { get; set; } = null!;

    [Inject]
    private IVSSService vSSService { get; set; } = null!;

    [Inject]
    private IConfigManager configManager { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    /// <summary>
    /// Rendered into the browser tab title through the PageTitle component, and refreshed from the
    /// PageTitle property after each successful load.
    /// </summary>
    public string pageTitle { get; set; } = "";

    public HMdeviceTreeResp hMdeviceTreeResp { get; set; } = null!;

    [Inject]
    private NavigationManager _navigationManager { get; set; } = null!;

    /// <summary>
    /// Holds a single entry, the server name (or an empty string when the response or its name is
    /// null), and is passed to every child tree item.
    /// </summary>
    public List<string> treeList { get; set; } = new();
    /// <summary>
    /// Bound to the search box; each change re-renders this component, so RenderChildren filters
    /// again on every keystroke.
    /// </summary>
    public string? searchTerm { get; set; }

    /// <summary>
    /// Guards against adding the Refresh handler twice and tells DisposeAsync whether there is a
    /// handler to remove.
    /// </summary>
    public bool _eventHasSubscribers = false;

    // Component-level loading flag so the UI can show skeleton placeholders until the per-server tree loads
    private bool _isLoading = true;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Subscribe to Local events only — server device tree is always Local scope
        if (!_eventHasSubscribers)
        {
            vSSService.AsyncLocalVSSRefreshRequested += Refresh;
            _eventHasSubscribers = true;
        }

        // Fire and forget the load so the UI can render immediately while data loads
        _ = Task.Run(async () =>
        {
            // This runs on a thread-pool thread, so the fields are set here and StateHasChanged is
            // marshalled back to the renderer through InvokeAsync.
            try
            {
                hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
                treeList = new List<string> { hMdeviceTreeResp?.name ?? string.Empty };
                pageTitle = PageTitle;
                // Cleared only after the response and title are set, so the first non-skeleton
                // render already has data to show.
                _isLoading = false;
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading device tree in OnInitializedAsync");
                // On failure the skeleton is still removed; hMdeviceTreeResp keeps its previous
                // value, which is null on the first load, so RenderServerNode then renders
                // nothing.
                _isLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        });
    }

    /// <summary>
    /// Builds the tab title from the response name; for example, the name "Alpha" gives "Health
    /// Monitoring - Alpha", and a null response or an empty name gives "Health Monitoring" alone.
    /// </summary>
    private string PageTitle
    {
        get
        {
            if (hMdeviceTreeResp == null || String.IsNullOrEmpty(hMdeviceTreeResp.name))
                return "Health Monitoring";

            return "Health Monitoring - " + hMdeviceTreeResp.name;
        }
    }

    /// <summary>
    /// Unsubscribes so the service no longer keeps this component alive or calls Refresh on it
    /// after disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_eventHasSubscribers)
        {
            vSSService.AsyncLocalVSSRefreshRequested -= Refresh;
            _eventHasSubscribers = false;
        }

        await Task.CompletedTask;
    }

    protected override void OnAfterRender(bool firstRender)
    {
    }

    /// <summary>
    /// Event handler that reloads the same data as the initial load; it leaves _isLoading unchanged
    /// and only logs on failure, so the last good tree stays on screen.
    /// </summary>
    private async Task Refresh()
    {
        try
        {
            hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
            treeList = new List<string> { hMdeviceTreeResp?.name ?? string.Empty };
            pageTitle = PageTitle;

            await InvokeAsync(StateHasChanged);
        }

        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSServerDeviceTree Refresh Exception: {Message}", ex.Message);
        }
    }

    public async Task ShowDialog()
    {
        try
        {
            // Captured before the dialog opens so the page can return to this URL if the dialog is
            // cancelled.
            var oriUrl = _navigationManager.Uri;

            var options = new DialogOptions()
            {
                CloseOnEscapeKey = true,
                MaxWidth = MaxWidth.Medium,
                FullWidth = true,
            };
            var title = hMdeviceTreeResp.name ?? "";

            // Copies the response's fields into a VSSDevice, because the dialog takes a VSSDevice
            // parameter rather than the response type.
            var vssDevice = new VSSDevice
            {
                port = hMdeviceTreeResp.port,
                nodeUID = hMdeviceTreeResp.nodeUID,
                version = hMdeviceTreeResp.version,
                model = hMdeviceTreeResp.model,
                name = hMdeviceTreeResp.name,
                connected = hMdeviceTreeResp.connected,
                ip = hMdeviceTreeResp.ip,
                children = hMdeviceTreeResp.children
            };

            var parameters = new DialogParameters<VSSDeviceHistoryDialog>
            {
                { x => x.vSSDevice, vssDevice },
                { x => x.treeList, new List<string>() }
            };

            var dialog = await DialogService.ShowAsync<VSSDeviceHistoryDialog>(title, parameters, options);
            var result = await dialog.Result;

            // Only a cancelled result navigates back to the saved URL, without forcing a full
            // reload; any other result leaves navigation unchanged.
            if (result.Canceled)
            {
                _navigationManager.NavigateTo(oriUrl, false);
                await InvokeAsync(() => StateHasChanged());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VSSServerDeviceTreeItem ShowDialog Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// Renders the tab title, the search field, a styled scrollbar and the list that holds the
    /// server node.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, pageTitle)));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(4, "Class", "pa-1 device-filter-box");
        builder.AddComponentParameter(5, "Adornment", Adornment.Start);
        builder.AddComponentParameter(6, "Immediate", true);
        builder.AddComponentParameter(7, "Variant", Variant.Text);
        builder.AddComponentParameter(8, "Clearable", true);
        builder.AddComponentParameter(9, "AdornmentColor", Color.Dark);
        builder.AddComponentParameter(10, "Placeholder", "Search sources");
        builder.AddComponentParameter(11, "Value", searchTerm);
        // Created with this component as the receiver, so Blazor re-renders this component after
        // searchTerm is updated.
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => searchTerm = value));
        builder.CloseComponent();

        builder.OpenComponent<MudScrollbar>(13);
        // The selector targets the class set on the list below at sequence 22, so the scrollbar
        // styling applies to that list.
        builder.AddComponentParameter(14, "Selector", ".server-device-tree");
        builder.AddComponentParameter(15, "Style", "height:4px;");
        builder.AddComponentParameter(16, "Width", 4);
        builder.AddComponentParameter(17, "Color", Color.Surface.ToDescriptionString());
        builder.AddComponentParameter(18, "BorderRadius", 4);
        builder.AddComponentParameter(19, "TrackColor", Color.Inherit.ToDescriptionString());
        builder.CloseComponent();

        builder.OpenComponent<MudListExtended<HMdeviceTreeResp>>(20);
        builder.AddComponentParameter(21, "Clickable", true);
        builder.AddComponentParameter(22, "Class", "server-device-tree");
        builder.AddComponentParameter(23, "Dense", true);
        // The list's single child is produced by RenderServerNode, which chooses between the
        // skeleton and the server item.
        builder.AddAttribute(24, "ChildContent", (RenderFragment)RenderServerNode);
        builder.CloseComponent();
    }

    private void RenderServerNode(RenderTreeBuilder builder)
    {
        // While the first load is still running, a full-size skeleton placeholder is shown in
        // place of the server node.
        if (_isLoading)
        {
            builder.OpenComponent<MudSkeleton>(0);
            builder.AddComponentParameter(1, "Animation", Animation.Wave);
            builder.AddComponentParameter(2, "Height", "100%");
            builder.AddComponentParameter(3, "Width", "100%");
            builder.CloseComponent();
            return;
        }

        if (hMdeviceTreeResp == null)
            return;

        // The sequence numbers start at 4 so they don't clash with the skeleton branch above,
        // which uses 0 to 3.
        builder.OpenComponent<MudListItemExtended<VSSDevice>>(4);
        builder.AddComponentParameter(5, "Dense", (bool?)true);
        builder.AddComponentParameter(6, "Icon", hMdeviceTreeResp.connected ? ConnectedIcon : DisconnectedIcon);
        builder.AddComponentParameter(7, "IconColor", hMdeviceTreeResp.connected ? Color.Info : Color.Surface);
        builder.AddComponentParameter(8, "InitiallyExpanded", true);
        // The menu in ChildContent is the row's own content, and NestedList holds the filtered
        // children; InitiallyExpanded shows them without a click.
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderServerMenu);
        builder.AddAttribute(10, "NestedList", (RenderFragment)RenderChildren);
        builder.CloseComponent();
    }

    /// <summary>
    /// The menu opens when the mouse moves over the server button and shows the server info rows,
    /// anchored bottom-right of the button.
    /// </summary>
    private void RenderServerMenu(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudMenu>(0);
        builder.AddComponentParameter(1, "ActivationEvent", MouseEvent.MouseOver);
        builder.AddComponentParameter(2, "AnchorOrigin", (Origin?)Origin.BottomRight);
        builder.AddComponentParameter(3, "TransformOrigin", Origin.TopLeft);
        builder.AddAttribute(4, "ActivatorContent", (RenderFragment)RenderServerButton);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderServerInfo);
        builder.CloseComponent();
    }

    private void RenderServerButton(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDialog));
        builder.AddComponentParameter(2, "Class", "device-button pa-0 justify-start");
        // While processBusy is true, the button is disabled and a small spinner appears before the
        // name.
        builder.AddComponentParameter(3, "Disabled", hMdeviceTreeResp.processBusy);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<MudText>(0);
            button.AddComponentParameter(1, "Typo", Typo.subtitle1);
            button.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
            {
                if (hMdeviceTreeResp.processBusy)
                {
                    text.OpenComponent<MudProgressCircular>(0);
                    text.AddComponentParameter(1, "Class", "ms-n1");
                    text.AddComponentParameter(2, "Size", Size.Small);
                    text.AddComponentParameter(3, "Indeterminate", true);
                    text.CloseComponent();
                }

                // A non-breaking space keeps the text element from collapsing when there is no
                // name to show.
                if (string.IsNullOrEmpty(hMdeviceTreeResp.name))
                    text.AddContent(4, (MarkupString)"&nbsp;");
                else
                    text.AddContent(5, hMdeviceTreeResp.name);
            }));
            button.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderServerInfo(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudScrollbar>(0);
        // The selector matches the "tooltip-device" class set on the stack below, so this
        // scrollbar styles the info panel.
        builder.AddComponentParameter(1, "Selector", ".tooltip-device");
        builder.AddComponentParameter(2, "Width", 4);
        builder.AddComponentParameter(3, "Color", "#474747");
        builder.AddComponentParameter(4, "BorderRadius", 2);
        builder.AddComponentParameter(5, "TrackColor", Color.Inherit.ToDescriptionString());
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(6);
        builder.AddComponentParameter(7, "Class", "tooltip-device");
        builder.AddComponentParameter(8, "Spacing", 0);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(stack =>
        {
            // Each row takes five sequence numbers, from sequence to sequence + 4, so the calls
            // are spaced 0, 5, 10, 15 to keep their numbers apart.
            RenderInfoRow(stack, 0, "background-color: inherit ", () => hMdeviceTreeResp.name, hMdeviceTreeResp.name);
            RenderInfoRow(stack, 5, " background-color: inherit ", () => hMdeviceTreeResp.ip, hMdeviceTreeResp.ip);
            RenderInfoRow(stack, 10, " background-color: inherit ", () => hMdeviceTreeResp.model, hMdeviceTreeResp.model);
            RenderInfoRow(stack, 15, " background-color: inherit ", () => hMdeviceTreeResp.version, hMdeviceTreeResp?.version);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The expression names the member whose display name is used as the label, while value is the
    /// text shown next to it.
    /// </summary>
    private static void RenderInfoRow(RenderTreeBuilder builder, int sequence, string style, Expression<Func<string>> field, string? value)
    {
        builder.OpenComponent<MudPaper>(sequence);
        builder.AddComponentParameter(sequence + 1, "Class", "pa-2");
        builder.AddComponentParameter(sequence + 2, "Elevation", 0);
        builder.AddComponentParameter(sequence + 3, "Style", style);
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(0);
            paper.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudText>(0);
                row.AddComponentParameter(1, "Typo", Typo.subtitle2);
                row.AddComponentParameter(2, "Align", Align.Left);
                row.AddAttribute(3, "ChildContent", (RenderFragment)(label =>
                {
                    // DisplayName reads the member from the expression and renders its display
                    // name, taken from a Display or DisplayName attribute if one is present,
                    // otherwise the member name.
                    label.OpenComponent<DisplayName<string>>(0);
                    label.AddComponentParameter(1, "For", field);
                    label.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudText>(4);
                row.AddComponentParameter(5, "Typo", Typo.subtitle2);
                row.AddComponentParameter(6, "Align", Align.Left);
                row.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
                row.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the server's direct children, skipping the entry named "Removed Cameras" and
    /// applying the search filter.
    /// </summary>
    private void RenderChildren(RenderTreeBuilder builder)
    {
        if (hMdeviceTreeResp.children == null)
            return;

        foreach (var device in hMdeviceTreeResp.children)
        {
            if (device.name == "Removed Cameras")
                continue;

            // With no search term, or when the server's own name contains the term ignoring case,
            // every child is rendered unfiltered.
            if (string.IsNullOrEmpty(searchTerm) || (hMdeviceTreeResp.name?.ToLower().Contains(searchTerm.ToLower()) ?? false))
            {
                RenderDeviceItem(builder, 0, device);
            }
            else
            {
                // Otherwise each child is wrapped in a CascadingValue named "searchTerm", so the
                // descendant items receive the current term.
                builder.OpenComponent<CascadingValue<string>>(3);
                builder.AddComponentParameter(4, "Value", searchTerm);
                builder.AddComponentParameter(5, "Name", "searchTerm");
                builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(filtered =>
                {
                    // A child whose name matches is shown; for example, with the term "cam",
                    // "Camera 1" matches here.
                    if (device.name.ToLower().Contains(searchTerm.ToLower()))
                    {
                        RenderDeviceItem(filtered, 0, device);
                        return;
                    }

                    // A child that doesn't match is still shown when any of its direct children
                    // matches, such as a group containing "Cam2"; otherwise nothing is rendered
                    // for it.
                    if (device.children != null && device.children.Any(x => x.name.ToLower().Contains(searchTerm.ToLower())))
                    {
                        // Sequence 3 instead of 0 lets the diff tell this branch apart from the
                        // direct-match branch.
                        RenderDeviceItem(filtered, 3, device);
                    }
                }));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Uses sequence to sequence + 2, so callers must leave that range free.
    /// </summary>
    private void RenderDeviceItem(RenderTreeBuilder builder, int sequence, VSSDevice device)
    {
        builder.OpenComponent<VSSServerDeviceTreeItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "VSSDevice", device);
        builder.AddComponentParameter(sequence + 2, "TreeList", treeList);
        builder.CloseComponent();
    }
}
