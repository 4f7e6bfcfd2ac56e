/*
 * Shows, inside a MudBlazor dialog, a table of VSS devices taken from the local device tree. The
 * list is narrowed by device type, by filter type and optionally by one chosen device and its
 * linked servers. OnInitializedAsync loads the list and subscribes Refresh to the service's
 * refresh event, so the same load runs again and redraws whenever the service raises it;
 * DisposeAsync removes that subscription. Each load ends with procUpdateTime, which stamps every
 * listed device with the time of its latest stored history entry. Clicking a row or root row
 * closes this dialog with the device as its result when noDialog is set, and otherwise opens a
 * history dialog for that device.
 */
using HealthMonitor.Server.Components.VSS;
using HealthMonitor.Server.Components.VSS.Table;
using HealthMonitor.Server.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Components.LocalSystem.Dialog
{
    public class VSSDeviceDialog:ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<VSSDeviceDialog> _logger { get; set; } = default!;
        [Inject] private NavigationManager _navigationManager{get;set;}=default!;
        /// <summary>
        /// Guards the event subscription: set when Refresh is attached in OnInitializedAsync and
        /// cleared on detach in DisposeAsync, so the handler is attached at most once per instance
        /// and only detached if it was attached.
        /// </summary>
        public bool _eventHasSubscribers = false;
        /// <summary>
        /// True until the first render finishes; while true the dialog body is a skeleton instead
        /// of the table.
        /// </summary>
        public bool FirstRender { get; set; } = true;

        [Inject] private IVSSService vSSService { get; set; } = default!;
        [Inject] private IConfigManager configManager { get; set; } = default!;
        /// <summary>
        /// 設備類型
        /// </summary>
        [Parameter]
        public VSSDeviceType selectedDeviceType { get; set; }
        /// <summary>
        /// 設備過濾類型
        /// </summary>
        [Parameter]
        public DeviceFilterType filterType { get; set; }
        /// <summary>
        /// 是否要過濾設備
        /// </summary>
        [Parameter]
        public VSSDevice? filterVSSDevice { get; set; } = null;
        [Inject]
        private IDialogService DialogService { get; set; } = default!;
        [Inject]
        private LocalStorage.Repository.IDeviceHistoryRepository deviceHistoryRepository { get; set; } = default!;
        /// <summary>
        /// The list handed to the table; each load replaces it rather than editing it, after the
        /// type, filter-type and device filters have run in that order.
        /// </summary>
        public List<VSSDevice> devices { get; set; } = new List<VSSDevice>();
        /// <summary>
        /// 跟MudDialog別的Dialog component使用超久所以沒新的MudDialog實體, 避免Dialog任務結束時影響到其他的
        /// </summary>
        [CascadingParameter]
        private MudBlazor.IMudDialogInstance MudDialog { get; set; } = default!;
        /// <summary>
        /// noDialog = true 時點擊元件後關閉視窗帶出值
        /// </summary>
        [Parameter]
        public bool noDialog { get; set; } = false;

        /// <summary>
        /// Device tree from the latest load; filterDevice reads it to find server nodes, so it must
        /// be set before that call.
        /// </summary>
        public HMdeviceTreeResp? hMdeviceTreeResp { get; set; }

        private void Submit() => MudDialog.Close(DialogResult.Ok(true));
        private void Cancel() => MudDialog.Cancel();
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            if (!_eventHasSubscribers)
            {
                vSSService.AsyncLocalVSSRefreshRequested += Refresh;
                _eventHasSubscribers = true;
                hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
                devices = vSSService.FilterDevices(hMdeviceTreeResp, this.selectedDeviceType);
                // 過濾設備
                devices = await vSSService.FilterDeviceByType(devices, this.filterType);
                // Device filtering needs hMdeviceTreeResp, which is why it comes after the tree
                // fetch, and it narrows further the list already filtered by type.
                if(filterVSSDevice != null)
                {
                    filterDevice();
                }
                await procUpdateTime();
            }
        }
        /// <summary>
        /// Page畫完後
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Clearing the flag does not redraw by itself, so StateHasChanged is queued
                // through InvokeAsync and the next render replaces the skeleton with the device
                // table. Later renders skip this branch.
                if (firstRender)
                {
                    FirstRender = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "VSSDeviceDialog OnAfterRenderAsync Exception :" + e.Message);
            }
        }
        /// <summary>
        /// 過濾特定device，顯示該device與所有相關聯的device
        /// </summary>
        private void filterDevice()
        {
            string uid = filterVSSDevice!.nodeUID;
            // An empty or null nodeUID leaves the list as it was.
            if (!string.IsNullOrEmpty(uid))
            {
                // The list is seeded with the chosen UID so devices equal to or rooted at it stay
                // even when it is not found among the servers. Example: chosen A, and server A has
                // server child B, which has a non-server child C. The list becomes A, A, B, and C
                // is not added because parseUID stops at non-server nodes.
                List<string> allUIDList = new List<string>();
                allUIDList.Add(uid);
                List<VSSDevice> vSSServerDevices = vSSService.FilterDevices(hMdeviceTreeResp, VSSDeviceType.Server);
                // Only the server entry with the same UID seeds the walk; if none matches, the
                // list holds just the chosen UID.
                vSSServerDevices = vSSServerDevices.Where(x => x.nodeUID == uid).ToList();
                parseUID(allUIDList, vSSServerDevices);
                // A device stays when either its own UID or its root's UID is in the collected
                // list; duplicates in the list do no harm since only membership is tested.
                devices = devices.Where(x => allUIDList.Any(d => d == x.rootUID || d == x.nodeUID)).ToList();
            }
        }
        /// <summary>
        /// Walks the given nodes depth-first, appending the UID of each node that VSSHelper
        /// classifies as a server and then descending into its children. Non-server nodes are
        /// skipped together with their whole subtree. A null list adds nothing, which also ends the
        /// recursion at nodes whose children is null.
        /// </summary>
        public void parseUID(List<string> uidList, List<VSSDevice>? nodes)
        {
            if (nodes != null)
            {
                foreach (VSSDevice device in nodes)
                {
                    if (VSSHelper.CheckModelNameIsServerByUID(device.nodeUID))
                    {
                        uidList.Add(device.nodeUID);
                        parseUID(uidList, device.children);
                    }
                }
            }

        }
        /// <summary>
        /// 因為Server端的執行緒呼叫不到Dialog 執行緒裡的參數直接Refresh
        /// </summary>
        /// <returns></returns>
        private async Task Refresh()
        {
            // Repeats the load steps of OnInitializedAsync in the same order, then redraws through
            // InvokeAsync because the event may be raised outside the component's render context.
            // Any failure is logged and the redraw for that refresh is skipped.
            try
            {
                hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true);
                devices = vSSService.FilterDevices(hMdeviceTreeResp, this.selectedDeviceType);
                // 過濾設備
                devices = await vSSService.FilterDeviceByType(devices, this.filterType);
                if (filterVSSDevice != null)
                {
                    filterDevice();
                }
                await procUpdateTime();
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "VSSServerDeviceTree Refresh Exception :" + e.Message);
            }
        }
        /// <summary>
        /// 異步釋放
        /// </summary>
        /// <returns></returns>
        public async ValueTask DisposeAsync()
        {
            // Only detaches when attached, so a second dispose does nothing.
            if (_eventHasSubscribers)
            {
                vSSService.AsyncLocalVSSRefreshRequested -= Refresh;
                _eventHasSubscribers = false;
            }
            await Task.CompletedTask;
        }
        /// <summary>
        /// 進行時間更新
        /// </summary>
        /// <returns></returns>
        public async Task procUpdateTime()
        {
            try
            {
                if (devices.Any())
                {
                    // For each device, the first entry returned by a history request with count 1
                    // supplies updateTime; devices with no history keep their current value. The
                    // try wraps the whole loop, so one failing query stops the remaining devices
                    // from being updated.
                    foreach (var device in devices)
                    {
                        List<LocalStorage.Models.DeviceHistory>? deviceHistories = await deviceHistoryRepository.TakeDeviceHistories(device, 1);
                        if (deviceHistories?.Any() == true)
                            device.updateTime = deviceHistories.FirstOrDefault().CreatedAt;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "VSSDeviceDialog procUpdateTime Exception :" + e.Message);
            }

        }
        /// <summary>
        /// 點擊時跳出歷史視窗
        /// </summary>
        /// <param name="vSSDevice"></param>
        /// <returns></returns>
        public async Task OnSelectedVSSDevice(VSSDevice vSSDevice)
        {
            try
            {
                // When noDialog is set, the dialog closes with the clicked device as the Ok result
                // instead of opening history.
                if (noDialog)
                {
                    MudDialog.Close(DialogResult.Ok(vSSDevice));
                    return;
                }
                await ShowDialog(vSSDevice);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "VSSDeviceDialog OnSelectedVSSDevice Exception :" + e.Message);
            }
        }
        /// <summary>
        /// 點擊根節點時跳出歷史視窗
        /// </summary>
        /// <param name="vSSDevice"></param>
        /// <returns></returns>
        public async Task OnSelectedRootVSSDevice(VSSDevice vSSDevice)
        {
            try
            {
                if (noDialog)
                {
                    MudDialog.Close(DialogResult.Ok(vSSDevice));
                    return;
                }
                // Same noDialog rule as OnSelectedVSSDevice, but the history path goes through
                // ShowRootDialog, which looks the device up again among server nodes.
                await ShowRootDialog(vSSDevice);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "VSSDeviceDialog OnSelectedVSSDevice Exception :" + e.Message);
            }
        }
        /// <summary>
        /// 使用MudDialog內嵌開啟Dialog
        /// </summary>
        /// <param name="vSSDevice"></param>
        /// <returns></returns>
        public async Task ShowDialog(VSSDevice vSSDevice)
        {
            DialogOptions options = new DialogOptions
            {
                CloseOnEscapeKey = true,
                MaxWidth = MaxWidth.Medium,
                FullWidth = true,
            };

            // The title falls back to an empty string when the device has no name.
            string title = vSSDevice.name ?? "";
            List<string> vSSTree = new List<string>();
            if (vSSTree.Any())
            {
                title = String.Join(" / ", vSSTree);
                title = title + "/ " + vSSDevice.name;
            }
            else// 設備只有一層時直接看name
            {
                title = vSSDevice.name ?? "";
            }
            // The history dialog gets the clicked device and the tree list as parameters. The
            // returned dialog reference is not awaited, so this method returns as soon as the
            // dialog is shown.
            var parameters = new DialogParameters<VSSDeviceHistoryDialog>
        {
            { x => x.vSSDevice, vSSDevice },
            { x => x.treeList, vSSTree }
        };
            var dialog = DialogService.Show<VSSDeviceHistoryDialog>(title, parameters, options);
        }
        /// <summary>
        /// 使用MudDialog內嵌開啟Dialog 接受的是Server的名稱
        /// </summary>
        /// <param name="vSSDevice"></param>
        /// <returns></returns>
        public async Task ShowRootDialog(VSSDevice vSSDevice)
        {
            DialogOptions options = new DialogOptions
            {
                CloseOnEscapeKey = true,
                MaxWidth = MaxWidth.Medium,
                FullWidth = true,
            };

            // Fetches a fresh tree into a local that shadows the field, so neither the displayed
            // list nor hMdeviceTreeResp changes because of this lookup.
            HMdeviceTreeResp hMdeviceTreeResp = await vSSService.GetLocalHMdeviceTree(configManager.server, true); // 獲取HM設備樹
            List<VSSDevice> vSSServerDevices = vSSService.FilterDevices(hMdeviceTreeResp, VSSDeviceType.Server);
            // The clicked device is replaced by the server node with the same nodeUID from the
            // fresh tree; when none matches, no dialog opens.
            if (vSSServerDevices.Any(x => x.nodeUID == vSSDevice.nodeUID))
            {
                VSSDevice currentVSSDevice = vSSServerDevices.Where(x => x.nodeUID == vSSDevice.nodeUID).FirstOrDefault()!;
                string title = currentVSSDevice.name ?? "";
                List<string> vSSTree = new List<string>();
                if (vSSTree.Any())
                {
                    title = String.Join(" / ", vSSTree);
                    title = title + "/ " + currentVSSDevice.name;
                }
                else// 設備只有一層時直接看name
                {
                    title = currentVSSDevice.name ?? "";
                }
                var parameters = new DialogParameters<VSSDeviceHistoryDialog>
                    {
                        { x => x.vSSDevice, currentVSSDevice },
                        { x => x.treeList, vSSTree }
                    };
                var dialog = DialogService.Show<VSSDeviceHistoryDialog>(title, parameters, options);
            }
        }
        /// <summary>
        /// 畫面內容
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "dialog-background ");
            builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
            {
                if (FirstRender)
                {
                    content.OpenComponent<MudSkeleton>(3);
                    content.AddComponentParameter(4, "Height", "100%");
                    content.AddComponentParameter(5, "Width", "100%");
                    content.CloseComponent();
                    return;
                }
                // The table gets the device list plus two callbacks: row selection routes to
                // OnSelectedVSSDevice and root selection to OnSelectedRootVSSDevice.
                content.OpenComponent<VSSDeviceTable>(6);
                content.AddComponentParameter(7, "deviceType", selectedDeviceType);
                content.AddComponentParameter(8, "VSSDevices", devices);
                content.AddComponentParameter(9, "OnSelectChanged", EventCallback.Factory.Create<VSSDevice>(this, OnSelectedVSSDevice));
                content.AddComponentParameter(10, "OnSelectRootChanged", EventCallback.Factory.Create<VSSDevice>(this, OnSelectedRootVSSDevice));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
