/*
 * Renders one node of a device tree as a list item and recurses into itself for each child device.
 * The first render shows only a skeleton placeholder. OnAfterRenderAsync then takes the icon and
 * color from ICameraIconService, computes the indentation, clears FirstRender and renders again.
 * Later renders recompute these values and re-render only when one of them changed. Nodes with
 * children render as expanded items whose nested children are filtered by the cascaded search
 * term, and devices named "Removed Cameras" are hidden. Clicking a name opens a history dialog,
 * and right-clicking opens a menu holding the tooltip component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudExtensions;
using Meltalix.Shared.Data.Data;
using HealthMonitor.Server.Components.VSS;
using HealthMonitor.Server.Services;
using Meltalix.Shared.ServiceAPILib.Util;




namespace HealthMonitor.Server.Components.Layout
{
    public class VSSServerDeviceTreeItem : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private ILogger<VSSServerDeviceTreeItem> _logger { get; set; } = null!;

        [Inject]
        private NavigationManager _navigationManager { get; set; } = null!;

        [Inject]
        private IDialogService DialogService { get; set; } = null!;

        /// <summary>
        /// Cascaded from an ancestor under the name "searchTerm"; an empty value turns filtering
        /// off, and matching is case-insensitive through ToLower on both sides.
        /// </summary>
        [CascadingParameter(Name = "searchTerm")]
        public string SearchTerm { get; set; } = "";

        [Inject]
        private ICameraIconService _cameraIconService { get; set; } = null!;


        /// <summary>
        /// Dereferenced without null checks during initialization, the padding calculation and
        /// rendering, so a parent must always supply a device.
        /// </summary>
        [Parameter]
        public VSSDevice VSSDevice { get; set; } = null;

        [Parameter]
        public int TreeLevel { get; set; } = 1;

        /// <summary>
        /// Names of the ancestor nodes from the root down, used to build the dialog title; each
        /// level passes its children a new list with its own name appended.
        /// </summary>
        [Parameter]
        public List<string> TreeList { get; set; } = new List<string>();

        // 渲染控制相關字段
        public bool FirstRender { get; set; } = true;
        /// <summary>
        /// Inline CSS applied to the list item, rebuilt by RenderPadding whenever TotalLevel is
        /// set.
        /// </summary>
        public string TreeLevelPadding { get; set; } = "";
        public MudMenu RootTooltipMenu { get; set; } = null!;

        // UI 狀態字段
        public string Icon { get; set; } = "";
        public Color IconColor { get; set; } = Color.Info;
        public int TotalLevel { get; set; }


        /// <summary>
        /// Drives the two-phase render: the framework's first pass initializes state, and every
        /// later pass checks whether icon, color or indentation changed.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {

                // Returning here means the update check does not run in the same pass as
                // initialization; the StateHasChanged inside initialization causes the next pass,
                // which does run it.
                if (firstRender)
                {
                    await InitializeComponentAsync();
                    return;
                }

                // FirstRender only becomes false inside InitializeComponentAsync, so this keeps
                // updates from running before the initial values exist.
                if (!FirstRender)
                {
                    await UpdateComponentIfNeededAsync();
                }


            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failing icon lookup leaves the item in
                // whatever state it reached.
                _logger.LogError(ex, "VSSServerDeviceTreeItem OnAfterRenderAsync Exception: {Message}", ex.Message);
            }
        }

        private async Task InitializeComponentAsync()
        {
            // Cleared before the awaits so BuildRenderTree switches from the skeleton to the real
            // item on the re-render requested below.
            FirstRender = false;

            // 初始化圖標和顏色
            Icon = _cameraIconService.GetIcon(VSSDevice);
            IconColor = _cameraIconService.GetColor(VSSDevice);

            // 計算總層級並渲染padding
            TotalLevel = CalculateTotalLevel();
            RenderPadding();

            // 重新渲染組件
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Recomputes the displayed values after each render and requests another render only if
        /// something differs. This comparison stops the render loop, because a render with
        /// unchanged values does not call StateHasChanged again.
        /// </summary>
        private async Task UpdateComponentIfNeededAsync()
        {
            var newIcon = _cameraIconService.GetIcon(VSSDevice);
            var newIconColor = _cameraIconService.GetColor(VSSDevice);
            var newTotalLevel = CalculateTotalLevel();

            // 檢查是否有變化需要更新
            if (Icon != newIcon || IconColor != newIconColor || TotalLevel != newTotalLevel)
            {
                // All three values and the padding are refreshed together, so the style string
                // always matches the stored TotalLevel.
                Icon = newIcon;
                IconColor = newIconColor;
                TotalLevel = newTotalLevel;
                RenderPadding();

                // 需要重新渲染組件
                await InvokeAsync(StateHasChanged);
            }
        }

        private void RenderPadding()
        {
            // Each level unit becomes 4 pixels; for example, a TotalLevel of 12 gives
            // "padding-left:48px;".
            TreeLevelPadding = $"padding-left:{TotalLevel * 4}px;";
        }

        private int CalculateTotalLevel()
        {
            // A base of 4 units per tree level plus 2. For example, TreeLevel 1 gives 6, which
            // stays 6 (24px) for a connected server with children, or becomes 12 (48px) for any
            // other node. TreeLevel 2 gives 10 or 16 (40px or 64px).
            var totalLevel = TreeLevel * 4 + 2;
            //如果VSSDevice有子設備，則返回總層級 因為他有可以點擊的完整按鈕寬度
            if (!VSSHelper.CheckModelNameIsServerByUID(VSSDevice.nodeUID))
            {
                return totalLevel + 6;
            }

            // A server node counts as having children only when it is connected and its children
            // list is non-null and non-empty; otherwise it gets the same extra 6 units as a
            // non-server node.
            bool connectedWithChildren = VSSDevice.connected && VSSDevice.children?.Any() == true;
            if (!connectedWithChildren)
            {
                return totalLevel + 6;
            }

            return totalLevel;
        }


        /// <summary>
        /// Completes immediately without releasing anything.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask; // 確保是異步方法
        }

        public async Task ShowDialog()
        {
            try
            {
                // The URI is captured before the dialog opens so a cancelled dialog can return to
                // it.
                string originalUrl = _navigationManager.Uri;

                var options = new DialogOptions
                {
                    CloseOnEscapeKey = true,
                    MaxWidth = MaxWidth.Medium,
                    FullWidth = true
                };

                var title = BuildDialogTitle();

                var parameters = new DialogParameters<VSSDeviceHistoryDialog>
                {
                    { x => x.vSSDevice, VSSDevice },
                    { x => x.treeList, TreeList }
                };

                // The dialog receives the device and the ancestor list, and the call waits here
                // until the user closes it.
                IDialogReference dialog = await DialogService.ShowAsync<VSSDeviceHistoryDialog>(title, parameters, options);
                DialogResult result = await dialog.Result;


                // Only a cancelled dialog navigates back, without a forced reload, and re-renders;
                // any other result leaves the current URI as it is.
                if (result.Canceled)
                {
                    _navigationManager.NavigateTo(originalUrl, false);
                    await InvokeAsync(StateHasChanged);

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSServerDeviceTreeItem ShowDialog Exception: {Message}", ex.Message);
            }
        }

        private string BuildDialogTitle()
        {
            // With no ancestors the title is just the device name, e.g. "Cam1".
            if (!TreeList.Any())
            {
                return VSSDevice.name;
            }

            // Ancestors and device are joined with " / ", e.g. TreeList ["Site", "Server1"] and
            // name "Cam1" give "Site / Server1 / Cam1".
            var treeListString = string.Join(" / ", TreeList);
            return $"{treeListString} / {VSSDevice.name}";
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Until initialization has run, only a dense skeleton item is shown, because icon,
            // color and padding are not yet computed.
            if (FirstRender)
            {
                __builder.OpenComponent<MudListItemExtended<VSSDevice>>(0);
                __builder.AddComponentParameter(1, "Dense", true);
                __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<MudSkeleton>(3);
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                return;
            }

            // A node with at least one child renders as an expandable item with a nested list; a
            // null or empty children list falls to the leaf branch below.
            if (VSSDevice.children != null && VSSDevice.children.Count > 0)
            {
                // A parent node named "Removed Cameras" renders nothing at all, including its
                // children.
                if (VSSDevice.name != "Removed Cameras")
                {
                    __builder.OpenComponent<MudListItemExtended<VSSDevice>>(4);
                    __builder.AddComponentParameter(5, "Style", TreeLevelPadding);
                    __builder.AddComponentParameter(6, "Icon", Icon);
                    __builder.AddComponentParameter(7, "IconColor", IconColor);
                    // Starts expanded, so every level of the tree is open on first display.
                    __builder.AddComponentParameter(8, "InitiallyExpanded", true);
                    __builder.AddComponentParameter(9, "Dense", true);
                    __builder.AddAttribute(10, "ChildContent", (RenderFragment)((__builder2) => {
                        __builder2.OpenComponent<MudMenu>(11);
                        __builder2.AddComponentParameter(12, "ActivationEvent", MouseEvent.RightClick);
                        __builder2.AddComponentParameter(13, "AnchorOrigin", Origin.CenterRight);
                        __builder2.AddComponentParameter(14, "TransformOrigin", Origin.TopLeft);
                        __builder2.AddAttribute(15, "ActivatorContent", (RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<MudButton>(16);
                            __builder3.AddComponentParameter(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDialog));
                            __builder3.AddComponentParameter(18, "Class", "pa-0 device-button justify-start");
                            // While the device reports processBusy the name button is disabled, so
                            // the dialog cannot be opened.
                            __builder3.AddComponentParameter(19, "Disabled", VSSDevice.processBusy);
                            __builder3.AddAttribute(20, "ChildContent", (RenderFragment)((__builder4) => {
                                __builder4.OpenComponent<MudText>(21);
                                __builder4.AddComponentParameter(22, "Typo", Typo.subtitle1);
                                __builder4.AddAttribute(23, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(24, VSSDevice.name);
                                }));
                                __builder4.CloseComponent();
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.AddAttribute(25, "ChildContent", (RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<VSSServerDeviceTreeItemTooltip>(26);
                            __builder3.AddComponentParameter(27, "vSSDevice", VSSDevice);
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                    }));
                    __builder.AddAttribute(28, "NestedList", (RenderFragment)((__builder2) => {
                        // Children are visited in list order, and each one is either skipped,
                        // rendered directly or rendered inside a cascading wrapper, depending on
                        // the search term.
                        foreach (var childDevice in VSSDevice.children)
                        {
                            // Hidden children are skipped before any filtering, whatever the
                            // search term.
                            if (childDevice.name == "Removed Cameras")
                            {
                                continue;
                            }

                            // Children sit one level deeper, which raises their base indentation
                            // by 4 units (16px).
                            var secondTreeLevel = TreeLevel + 1;
                            // A fresh list per child appends this node's name to the ancestor
                            // path, so no two items share one mutable list.
                            var subtreeList = new List<string>();
                            subtreeList.AddRange(TreeList);
                            subtreeList.Add(VSSDevice.name);

                            // With no search term, or when this node's own name matches it, every
                            // child is rendered unfiltered; each child still receives the cascaded
                            // term and filters its own children.
                            if (string.IsNullOrEmpty(SearchTerm) || VSSDevice.name.ToLower().Contains(SearchTerm.ToLower()))
                            {
                                __builder2.OpenComponent<VSSServerDeviceTreeItem>(29);
                                __builder2.AddComponentParameter(30, "VSSDevice", childDevice);
                                __builder2.AddComponentParameter(31, "TreeLevel", secondTreeLevel);
                                __builder2.AddComponentParameter(32, "TreeList", subtreeList);
                                __builder2.CloseComponent();
                            }
                            else
                            {
                                // Re-cascades the same term under the same name, so the child
                                // subtree keeps filtering by it.
                                __builder2.OpenComponent<CascadingValue<string>>(33);
                                __builder2.AddComponentParameter(34, "Value", SearchTerm);
                                __builder2.AddComponentParameter(35, "Name", "searchTerm");
                                __builder2.AddComponentParameter(36, "ChildContent", (RenderFragment)((__builder3) => {
                                    // A child whose own name contains the term is rendered as a
                                    // match.
                                    if (childDevice.name.ToLower().Contains(SearchTerm.ToLower()))
                                    {
                                        __builder3.OpenComponent<VSSServerDeviceTreeItem>(37);
                                        __builder3.AddComponentParameter(38, "VSSDevice", childDevice);
                                        __builder3.AddComponentParameter(39, "TreeLevel", secondTreeLevel);
                                        __builder3.AddComponentParameter(40, "TreeList", subtreeList);
                                        __builder3.CloseComponent();
                                        // Returning stops the grandchild check below from
                                        // rendering the same child a second time.
                                        return;
                                    }

                                    // A child is also kept when one of its direct children
                                    // matches; matches deeper than that do not keep it visible,
                                    // and if neither check passes the wrapper renders nothing.
                                    if (childDevice.children != null && childDevice.children.Any(x => x.name.ToLower().Contains(SearchTerm.ToLower())))
                                    {
                                        __builder3.OpenComponent<VSSServerDeviceTreeItem>(41);
                                        __builder3.AddComponentParameter(42, "VSSDevice", childDevice);
                                        __builder3.AddComponentParameter(43, "TreeLevel", secondTreeLevel);
                                        __builder3.AddComponentParameter(44, "TreeList", subtreeList);
                                        __builder3.CloseComponent();
                                    }
                                }));
                                __builder2.CloseComponent();
                            }
                        }
                    }));
                    __builder.CloseComponent();
                }
            }
            else if (VSSDevice.name != "Removed Cameras")
            {
                __builder.OpenComponent<MudListItemExtended<VSSDevice>>(45);
                __builder.AddComponentParameter(46, "Style", TreeLevelPadding);
                __builder.AddComponentParameter(47, "Icon", Icon);
                __builder.AddComponentParameter(48, "IconColor", IconColor);
                __builder.AddComponentParameter(49, "Dense", true);
                __builder.AddAttribute(50, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<MudMenu>(51);
                    __builder2.AddComponentParameter(52, "ActivationEvent", MouseEvent.RightClick);
                    __builder2.AddComponentParameter(53, "AnchorOrigin", Origin.CenterRight);
                    __builder2.AddComponentParameter(54, "TransformOrigin", Origin.TopLeft);
                    __builder2.AddAttribute(55, "ActivatorContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<MudButton>(56);
                        __builder3.AddComponentParameter(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDialog));
                        __builder3.AddComponentParameter(58, "Class", "device-button pa-0 justify-start");
                        __builder3.AddComponentParameter(59, "Disabled", VSSDevice.processBusy);
                        __builder3.AddAttribute(60, "ChildContent", (RenderFragment)((__builder4) => {
                            // Leaf devices also show a small indeterminate spinner before the name
                            // while processBusy is set.
                            if (VSSDevice.processBusy)
                            {
                                __builder4.OpenComponent<MudProgressCircular>(61);
                                __builder4.AddComponentParameter(62, "Class", "ms-n1");
                                __builder4.AddComponentParameter(63, "Size", Size.Small);
                                __builder4.AddComponentParameter(64, "Indeterminate", true);
                                __builder4.CloseComponent();
                            }
                            __builder4.OpenComponent<MudText>(65);
                            __builder4.AddComponentParameter(66, "Typo", Typo.subtitle1);
                            __builder4.AddAttribute(67, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(68, VSSDevice.name);
                            }));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }));
                    __builder2.AddAttribute(69, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<VSSServerDeviceTreeItemTooltip>(70);
                        __builder3.AddComponentParameter(71, "vSSDevice", VSSDevice);
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
            }
        }

    }
}
