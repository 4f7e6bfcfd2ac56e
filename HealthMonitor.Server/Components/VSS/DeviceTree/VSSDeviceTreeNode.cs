/*
 * Renders one device as a dense list item in a recursive device tree. The item carries a hover
 * menu whose button opens a history dialog for the device and whose body shows a tooltip. A device
 * with children becomes an expanded item whose nested list holds one child node per child. Each
 * child gets the next tree level and the ancestor name path with this device's name appended.
 * Indentation comes from the level and from whether the node counts as an expandable server.
 * ShouldRender compares the current parameters against a snapshot from the last allowed render and
 * skips re-rendering when none of the tracked values changed.
 */
using System.Web;
using HealthMonitor.LocalStorage;
using HealthMonitor.Server.Components.Layout;
using HealthMonitor.Server.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using MudExtensions;
using Newtonsoft.Json.Bson;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib;
using Meltalix.Shared.ServiceAPILib.Util;
using static HealthMonitor.Server.Components.VSS.VSSDeviceHistoryDialogV2;

namespace HealthMonitor.Server.Components.VSS.DeviceTree
{
    public class VSSDeviceTreeNode : ComponentBase
    {
        /// <summary>
        /// Holds a copy of four fields rather than a reference, so that in-place changes to the
        /// same Device object still differ from what was last drawn.
        /// </summary>
        private VSSDevice? _previousDevice;
        /// <summary>
        /// Holds the last Device reference, so that a new instance with identical values still
        /// triggers a render.
        /// </summary>
        private VSSDevice? _previousDeviceInstance;
        /// <summary>
        /// Only compared by reference, so it is typed as object; the separate count catches items
        /// added to or removed from the same collection.
        /// </summary>
        private object? _previousChildren;
        private int _previousChildrenCount;
        private int _previousTreeLevel;

        [Inject]
        private ILogger<VSSDeviceTreeNode> _logger { get; set; } = null!;
        [Inject]
        private IDialogService DialogService { get; set; } = null!;
        [Inject]
        private ICameraIconService _cameraIconService { get; set; } = null!;
        [Inject]
        private NavigationManager _navigationManager { get; set; } = null!;
        [Parameter, EditorRequired]
        public VSSDevice Device { get; set; } = null!;
        [Parameter]
        public int TreeLevel { get; set; } = 1;
        [Parameter]
        public List<string> TreeList { get; set; } = new List<string>();
        public MudMenu? TooltipMenu { get; set; } = null;

        private string Icon
        {
            get
            {
                return _cameraIconService.GetIcon(Device);
            }
        }

        private Color IconColor
        {
            get
            {
                return _cameraIconService.GetColor(Device);
            }
        }
        private bool ShowExpandIcon
        {
            get
            {
                if (!VSSHelper.CheckModelNameIsServerByUID(Device.nodeUID)) return false;

                return Device.connected == true && Device.children?.Any() == true;
            }
        }
        //缩进式嵌套，确保每级嵌套具有顶格对齐
        private string TreeLevelPadding
        {
            get
            {
                var totalLevel = CalculateTotalLevel();
                return $"padding-left:{totalLevel * 4}px;";
            }
        }
        /// <summary>
        /// Gives indentation units, and TreeLevelPadding multiplies them by 4px. At TreeLevel 1 the
        /// base is 6 units; a connected server UID with children stays at 6 (24px), while any other
        /// node gets 12 (48px). At the same level, items without that condition sit 24px further
        /// right.
        /// </summary>
        private int CalculateTotalLevel()
        {
            var itemLevel = TreeLevel * 4 + 2;
            if (!VSSHelper.CheckModelNameIsServerByUID(Device.nodeUID)) return itemLevel + 6;

            var hasChildren = Device.connected == true && Device.children?.Any() == true;
            if (!hasChildren) return itemLevel + 6;

            return itemLevel;
        }
        /// <summary>
        /// Copies TreeList so the parent's list is never mutated, then appends this device's name
        /// unless it is null or empty. It is called once per child, so every child gets its own
        /// list.
        /// </summary>
        private List<string> GetUpdatedTreeList()
        {
            var newTreeList = new List<string>(TreeList);

            if (!string.IsNullOrEmpty(Device.name))
            {
                newTreeList.Add(Device.name);
            }

            return newTreeList;
        }
        /// <summary>
        /// Records the current URI before opening the dialog. If the dialog is cancelled, it
        /// navigates back there without a forced reload and requests a re-render. Any exception is
        /// logged and swallowed, because this runs as a click handler. The dialog receives the
        /// parent path only; this device's name is added through the title instead.
        /// </summary>
        public async Task ShowDialog()
        {
            try
            {
                var originalUrl = _navigationManager.Uri;
                var dialogOptions = LayoutConstants.DialogOptions.ExtraLargeDialog;
                var dialogTitle = BuildDialogTitle();

                var parameters = new DialogParameters<VSSDeviceHistoryDialogV2>
                {
                    { x => x.vSSDevice, Device },
                    { x => x.treeList, TreeList }
                };

                var dialog = await DialogService.ShowAsync<VSSDeviceHistoryDialogV2>(dialogTitle, parameters, dialogOptions);
                // Waits until the dialog closes; a non-cancelled result needs no further action
                // here.
                var result = await dialog.Result;
                if (result?.Canceled == true)
                {
                    _navigationManager.NavigateTo(originalUrl, false);
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSDeviceTreeNode ShowDialog Exception: {Message}", ex.Message);
            }
        }
        /// <summary>
        /// For example, TreeList ["Site", "Server1"] with name "Cam3" gives "Site / Server1 /
        /// Cam3". An empty TreeList gives just the device name.
        /// </summary>
        private string BuildDialogTitle()
        {
            if (!TreeList.Any())
            {
                return Device.name;
            }

            var parentPath = string.Join(" / ", TreeList);
            return $"{parentPath} / {Device.name}";
        }
        /// <summary>
        /// The snapshot is refreshed only when a render is allowed, so each later check compares
        /// against what is actually on screen. A null _previousDevice forces the first render.
        /// </summary>
        protected override bool ShouldRender()
        {
            // Count() enumerates the children on every check; null children count as 0.
            var childrenCount = Device.children?.Count() ?? 0;
            bool shouldRender = _previousDevice == null ||
                                !ReferenceEquals(_previousDeviceInstance, Device) ||
                                !ReferenceEquals(_previousChildren, Device.children) ||
                                _previousChildrenCount != childrenCount ||
                                _previousDevice.nodeUID != Device.nodeUID ||
                                _previousDevice.connected != Device.connected ||
                                _previousDevice.name != Device.name ||
                                _previousDevice.isRecording != Device.isRecording ||
                                _previousTreeLevel != TreeLevel;

            if (shouldRender)
            {
                _previousDevice = new VSSDevice
                {
                    nodeUID = Device.nodeUID,
                    connected = Device.connected,
                    name = Device.name,
                    isRecording = Device.isRecording
                };
                _previousDeviceInstance = Device;
                _previousChildren = Device.children;
                _previousChildrenCount = childrenCount;
                _previousTreeLevel = TreeLevel;
            }
            return shouldRender;
        }
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A device with this exact name is not shown, and neither are its children.
            if (Device.name == "Removed Cameras") return;

            // This branch only checks for children, not connected or server status. A disconnected
            // device with children therefore still gets a nested list but the wider leaf-style
            // padding.
            if (Device.children != null && Device.children.Any())
            {
                builder.OpenComponent<MudListItemExtended<VSSDevice>>(0);
                builder.AddComponentParameter(1, "Style", TreeLevelPadding);
                builder.AddComponentParameter(2, "Icon", Icon);
                builder.AddComponentParameter(3, "IconColor", IconColor);
                // Only governs the first display; later expand or collapse state is left to the
                // list item.
                builder.AddComponentParameter(4, "InitiallyExpanded", true);
                // ShouldRender compares a snapshot of nodeUID, connected, name and isRecording,
                // the Device instance, the children list and its count, plus TreeLevel. A change
                // to TreeList alone does not re-render this node.
                builder.AddComponentParameter(5, "Dense", (bool?)true);
                // Hovering opens the menu to the right of the item; the activator button shows the
                // name and opens the dialog on click, and the menu body is the tooltip.
                builder.AddAttribute(6, "ChildContent", (RenderFragment)(menuBuilder =>
                {
                    menuBuilder.OpenComponent<MudMenu>(7);
                    menuBuilder.AddComponentParameter(8, "ActivationEvent", MouseEvent.MouseOver);
                    menuBuilder.AddComponentParameter(9, "AnchorOrigin", (Origin?)Origin.CenterRight);
                    menuBuilder.AddComponentParameter(10, "TransformOrigin", Origin.TopLeft);
                    menuBuilder.AddAttribute(11, "ActivatorContent", (RenderFragment)(activatorBuilder =>
                    {
                        activatorBuilder.OpenComponent<MudButton>(12);
                        // Creating the callback with this as receiver has Blazor request a render
                        // of this node after ShowDialog completes, which ShouldRender can still
                        // veto.
                        activatorBuilder.AddComponentParameter(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDialog));
                        activatorBuilder.AddComponentParameter(14, "Class", "pa-0 device-button justify-start");
                        activatorBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.OpenComponent<MudText>(16);
                            buttonBuilder.AddComponentParameter(17, "Typo", Typo.subtitle1);
                            buttonBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(textBuilder =>
                            {
                                textBuilder.AddContent(19, Device.name);
                            }));
                            buttonBuilder.CloseComponent();
                        }));
                        activatorBuilder.CloseComponent();
                    }));
                    menuBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(tooltipBuilder =>
                    {
                        tooltipBuilder.OpenComponent<VSSDeviceTooltip>(21);
                        tooltipBuilder.AddComponentParameter(22, "Device", Device);
                        tooltipBuilder.CloseComponent();
                    }));
                    menuBuilder.CloseComponent();
                }));
                // Each child is rendered as another VSSDeviceTreeNode, so the tree recurses until
                // it reaches devices with no children.
                builder.AddAttribute(23, "NestedList", (RenderFragment)(nestedBuilder =>
                {
                    foreach (var child in Device.children)
                    {
                        nestedBuilder.OpenComponent<VSSDeviceTreeNode>(24);
                        nestedBuilder.AddComponentParameter(25, "Device", child);
                        nestedBuilder.AddComponentParameter(26, "TreeLevel", TreeLevel + 1);
                        // A fresh list is built for every child on every render of this node.
                        nestedBuilder.AddComponentParameter(27, "TreeList", GetUpdatedTreeList());
                        // Keying by nodeUID keeps each child component, and its ShouldRender
                        // snapshot, attached to the same device when siblings are reordered, added
                        // or removed. Duplicate sibling keys make Blazor throw.
                        nestedBuilder.SetKey(child.nodeUID);
                        nestedBuilder.CloseComponent();
                    }
                }));
                builder.CloseComponent();
                // Stops here so the leaf markup below is not also emitted.
                return;
            }

            // Leaf branch: the same item as above, without InitiallyExpanded or a nested list. Its
            // sequence numbers continue from 28 so they never collide with the parent branch's
            // frames.
            builder.OpenComponent<MudListItemExtended<VSSDevice>>(28);
            builder.AddComponentParameter(29, "Style", TreeLevelPadding);
            builder.AddComponentParameter(30, "Icon", Icon);
            builder.AddComponentParameter(31, "IconColor", IconColor);
            builder.AddComponentParameter(32, "Dense", (bool?)true);
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenComponent<MudMenu>(34);
                menuBuilder.AddComponentParameter(35, "ActivationEvent", MouseEvent.MouseOver);
                menuBuilder.AddComponentParameter(36, "AnchorOrigin", (Origin?)Origin.CenterRight);
                menuBuilder.AddComponentParameter(37, "TransformOrigin", Origin.TopLeft);
                menuBuilder.AddAttribute(38, "ActivatorContent", (RenderFragment)(activatorBuilder =>
                {
                    activatorBuilder.OpenComponent<MudButton>(39);
                    activatorBuilder.AddComponentParameter(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDialog));
                    activatorBuilder.AddComponentParameter(41, "Class", "device-button pa-0 justify-start");
                    activatorBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(buttonBuilder =>
                    {
                        buttonBuilder.OpenComponent<MudText>(43);
                        buttonBuilder.AddComponentParameter(44, "Typo", Typo.subtitle1);
                        buttonBuilder.AddAttribute(45, "ChildContent", (RenderFragment)(textBuilder =>
                        {
                            textBuilder.AddContent(46, Device.name);
                        }));
                        buttonBuilder.CloseComponent();
                    }));
                    activatorBuilder.CloseComponent();
                }));
                menuBuilder.AddAttribute(47, "ChildContent", (RenderFragment)(tooltipBuilder =>
                {
                    tooltipBuilder.OpenComponent<VSSDeviceTooltip>(48);
                    tooltipBuilder.AddComponentParameter(49, "Device", Device);
                    tooltipBuilder.CloseComponent();
                }));
                menuBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
