/*
 * Shows the local server's disks, their volumes and their SMART health. Refresh reloads both the
 * volume list and the SMART disk list, fills in each volume's used percentage and re-renders. It
 * runs once at initialisation and again each time the service raises its recording-group refresh
 * event. The subscription is added once and removed on dispose. The colour helpers turn usage
 * figures and SMART health into MudBlazor colours, and OpenDialog shows details for a single
 * volume.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Server.Components.LocalSystem.Dialog;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Components.VSS
{
    public partial class VSSHDDComponent : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<VSSHDDComponent> _logger { get; set; }
        [Inject] private NavigationManager _navigationManager { get; set; }
        [Inject] private IVSSService vSSService { get; set; }
        [Inject] private IConfigManager configManager { get; set; }
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private IPerformanceService performanceService { get; set; }

        public bool FirstRender { get; set; } = true;
        /// <summary>
        /// Set only after the event handler is added, so DisposeAsync removes the handler only when
        /// it was really attached, and initialisation never subscribes twice.
        /// </summary>
        public bool _eventHasSubscribers = false;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        public List<ServerHDDInfo> ServerHDDInfos { get; set; }
        public List<HDD> hddList { get; set; } = new List<HDD>();
        [Parameter] public int delaySec { get; set; } = 1;

        #region Life Cycle Method
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            if (!_eventHasSubscribers)
            {
                // The first load finishes before the subscription, so an event cannot start a
                // second Refresh while the initial one is still running.
                await Refresh();
                vSSService.AsyncLocalVSSRecordingGroupRefreshRequested += Refresh;
                _eventHasSubscribers = true;
            }
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // Flipped after the first render, then a second render is requested so markup
                    // that depends on FirstRender updates.
                    FirstRender = false;
                    await InvokeAsync(() => StateHasChanged());
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "VSSHDDComponent OnAfterRenderAsync Exception :" + e.Message);
            }
        }
        #endregion

        #region Component Method
        public async Task Refresh()
        {
            try
            {
                // Both lists are replaced on each call; if this call throws, hddList keeps its
                // previous contents and no re-render happens.
                ServerHDDInfos = await vSSService.GetLocalServerHDDInfos(configManager.server, true);
                hddList = await performanceService.GetLocalHDDSMARTInfoLists();
                if (ServerHDDInfos != null && ServerHDDInfos.Any())
                {
                    foreach (var x in ServerHDDInfos)
                    {
                        if (x.volumeList.Any())
                        {
                            // Each volume's stored usedPercentage is overwritten with the helper's
                            // value, so views read the recalculated figure.
                            foreach (var by in x.volumeList)
                            {
                                by.usedPercentage = VSSHelper.calculateUsedPercentage(by);
                            }
                        }
                    }
                }
                // Routed through InvokeAsync because the service event may call Refresh outside
                // the renderer's context.
                await InvokeAsync(() => StateHasChanged());
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failing service leaves the last shown data
                // on screen.
                _logger.LogError(e, "VSSHDDComponent Refresh Exception :" + e.Message);
            }
        }
        public async ValueTask DisposeAsync()
        {
            // Unsubscribing stops the service from holding this component and refreshing it after
            // it is gone.
            if (_eventHasSubscribers)
            {
                vSSService.AsyncLocalVSSRecordingGroupRefreshRequested -= Refresh;
                _eventHasSubscribers = false;
            }

            await Task.CompletedTask;
        }
        private Color GetUsageColor(double usagePercentage)
        {
            // Arms are checked top down with inclusive bounds: 90 gives Error, 80 gives Warning,
            // 50 gives Info and 49.9 gives Success.
            return usagePercentage switch
            {
                >= 90 => Color.Error,
                >= 75 => Color.Warning,
                >= 50 => Color.Info,
                _ => Color.Success
            };
        }
        public Color getColor(VolumeList volumeList)
        {
            // For test volumes, the result is Warning when any test SMART disk reports Warning;
            // otherwise it falls through to Info.
            if (volumeList.forTestHDD)
            {
                var testHddList = performanceService.getTestSMARTDisk().Where(x => x.healthStatus == HealthStatus.Warning).ToList();
                foreach (HDD hDD in testHddList)
                {
                    if (hDD.healthStatus == HealthStatus.Warning)
                        return Color.Warning;
                }
            }
            else
            {
                // The first disk whose drive-letter entry matches the recording path decides the
                // colour.
                foreach (HDD hDD in hddList)
                {
                    foreach (string driver in hDD.DriverLetters)
                    {
                        // Only the first two characters of the recording path are compared with
                        // each drive letter entry, so a path like "D:\Rec" matches "D:"; a path
                        // shorter than two characters is compared whole.
                        var cammerPath = volumeList.recordingPath.Length >= 2 ? volumeList.recordingPath.Substring(0, 2) : volumeList.recordingPath;
                        if (driver == cammerPath)
                        {
                            var healthStatus = hDD;
                            // A status other than these three is not returned here, so the scan
                            // goes on to later entries.
                            switch (healthStatus.healthStatus)
                            {
                                case HealthStatus.Healthy: return Color.Info;
                                case HealthStatus.Warning: return Color.Warning;
                                case HealthStatus.Critical: return Color.Error;
                            }
                        }
                    }
                }
            }

            // Used when no disk matches or no test disk is in Warning.
            return Color.Info;
        }
        private async Task OpenDialog(VolumeList volumeList)
        {
            var options = new DialogOptions() { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Large, FullWidth = true };
            var parameters = new DialogParameters<DiskInfoDialog>();
            parameters.Add(x => x.volumeList, volumeList);
            parameters.Add(x => x.delaySec, 1);
            // Not awaited, so the method returns once the dialog is shown; delaySec is passed as 1
            // whatever this component's own delaySec holds.
            DialogService.Show<DiskInfoDialog>("Disk Information", parameters, options);
        }

        #endregion
    }
}
