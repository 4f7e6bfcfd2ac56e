/*
 * Blazor component that draws the local VSS server's device tree as a MudListExtended, written as
 * a hand-built render tree. Load fetches the tree through IVSSService on init and on every local
 * VSS refresh event. Each render passes a filtered copy of the tree to a single VSSDeviceTreeNode.
 * The key on that node changes with each load and each search term, so a new node instance is made
 * whenever either changes.
 */
using HealthMonitor.Server.Configuration;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using MudExtensions;
using Newtonsoft.Json;

namespace HealthMonitor.Server.Components.VSS.DeviceTree
{
    /// <summary>
    /// The local VSS server's device tree, reloaded on each VSS refresh and narrowed to the nodes
    /// whose name, IP or model holds the search term (with the servers above them).
    /// </summary>
    public class VSSDeviceTreeView : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<VSSDeviceTreeView> _logger { get; set; } = null!;
        [Inject] private IVSSService vSSService { get; set; } = null!;
        [Inject] private IConfigManager configManager { get; set; } = null!;

        /// <summary>
        /// An empty term shows the whole tree.
        /// </summary>
        [Parameter] public string SearchTerm { get; set; } = string.Empty;

        private HMdeviceTreeResp? hMdeviceTreeResp;
        private int _version;
        /// <summary>
        /// True until the first load ends, whether or not it succeeds; the list shows a skeleton
        /// meanwhile.
        /// </summary>
        private bool _isLoading = true;

        protected override async Task OnInitializedAsync()
        {
            vSSService.AsyncLocalVSSRefreshRequested += Refresh;
            await Load(true);
        }

        /// <summary>
        /// Always asks for the cached tree, the same as the first load.
        /// </summary>
        private Task Refresh() => Load(true);

        private async Task Load(bool cache)
        {
            try
            {
                // On failure the previous tree, or null on the first load, stays in place.
                hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, cache);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VSSDeviceTreeView Load Exception :" + ex.Message);
            }
            _isLoading = false;
            // The nodes render only when their own fields change, so a new tree is drawn afresh.
            _version++;
            await InvokeAsync(StateHasChanged);
        }

        public async ValueTask DisposeAsync()
        {
            vSSService.AsyncLocalVSSRefreshRequested -= Refresh;
            await Task.CompletedTask;
        }

        private static VSSDevice? Filter(VSSDevice device, string term)
        {
            // Name, IP and model are compared case-insensitively, and null fields never match.
            var matches = string.IsNullOrEmpty(term) || new[] { device.name, device.ip, device.model }
                .Any(x => x?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
            // Below a matching node the term is cleared, so its whole subtree is kept. Example:
            // server "S" with children "Cam1" and "Door" and term "cam": S fails, Cam1 matches,
            // Door has no match and no children and is dropped, so S comes back with only Cam1.
            var children = device.children?.Select(x => Filter(x, matches ? string.Empty : term)).Where(x => x != null).ToList();
            if (!matches && (children == null || !children.Any()))
                return null;
            // The JSON round trip copies the node, so replacing its children never alters the tree
            // held in hMdeviceTreeResp.
            var copy = JsonConvert.DeserializeObject<VSSDevice>(JsonConvert.SerializeObject(device))!;
            copy.children = children!;
            return copy;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudListExtended<VSSDevice>>(0);
            builder.AddComponentParameter(1, "Clickable", true);
            builder.AddComponentParameter(2, "Class", "server-device-tree");
            builder.AddComponentParameter(3, "Dense", true);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(listBuilder =>
            {
                if (_isLoading)
                {
                    listBuilder.OpenComponent<MudSkeleton>(5);
                    listBuilder.AddComponentParameter(6, "Animation", Animation.Wave);
                    listBuilder.CloseComponent();
                    return;
                }
                if (hMdeviceTreeResp == null)
                    return;
                // The response itself becomes the root node, never marked as a Linux NVR, with an
                // empty child list when it has none; the search therefore also matches the
                // server's own fields.
                var root = Filter(new VSSDevice
                {
                    nodeUID = hMdeviceTreeResp.nodeUID,
                    name = hMdeviceTreeResp.name,
                    ip = hMdeviceTreeResp.ip,
                    port = hMdeviceTreeResp.port,
                    model = hMdeviceTreeResp.model,
                    version = hMdeviceTreeResp.version,
                    connected = hMdeviceTreeResp.connected,
                    isLinuxNVR = false,
                    children = hMdeviceTreeResp.children ?? new List<VSSDevice>()
                }, SearchTerm);
                // Nothing is drawn when no node matches.
                if (root == null)
                    return;
                listBuilder.OpenComponent<VSSDeviceTreeNode>(7);
                listBuilder.AddComponentParameter(8, "Device", root);
                listBuilder.AddComponentParameter(9, "TreeLevel", 1);
                listBuilder.AddComponentParameter(10, "TreeList", new List<string>());
                // A changed key discards the old node component, which is what makes a reload or a
                // new term redraw the nodes.
                listBuilder.SetKey($"{_version}|{SearchTerm}");
                listBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
