/*
 * Shows SMART health data for local disks and picks the disk behind a selected recording volume.
 * After the first render it subscribes to the performance service's refresh event, loads the disk
 * list, selects either a Bad-status test disk or the disk whose drive letters match the volume's
 * recording path, and then re-renders. Each later refresh reloads only the list, and DisposeAsync
 * removes the event handler. getColor maps each SMART attribute to a MudBlazor colour.
 */
using HealthMonitor.LocalStorage;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Server.Components.LocalSystem
{
    public partial class DiskSMARTInfoComponent : ComponentBase, IAsyncDisposable
    {
        [Inject]
        ILogger<DiskSMARTInfoComponent> _logger { get; set; }

        [Inject]
        NavigationManager _navigationManager { get; set; }

        [Inject]
        IPerformanceService performanceService { get; set; }

        [Parameter]
        public VolumeList selectedVolume { get; set; }

        public HDD? selectedVolumeDisk { get; set; }

        public bool FirstRender { get; set; } = true;

        public List<HDD> hddList { get; set; } = new List<HDD>();

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    FirstRender = false;

                    // Subscribing here, rather than in OnInitialized, ties the handler to the
                    // first render, and DisposeAsync removes it again so the service keeps no
                    // reference to a disposed component.
                    performanceService.AsyncSMARTRefreshRequested += Refresh;

                    hddList = await performanceService.GetLocalHDDSMARTInfoLists();

                    if(selectedVolume != null)
                    {
                        if (selectedVolume.forTestHDD)
                        {
                            List<HDD> testHddList = performanceService.getTestSMARTDisk();
                            // The result is null when no test disk has a Bad status.
                            this.selectedVolumeDisk = testHddList.Where(x => x.healthStatus == HealthStatus.Bad).FirstOrDefault();
                        }
                        else
                        {
                            foreach (HDD disk in hddList)
                            {
                                foreach (string driveLetter in disk.DriverLetters)
                                {
                                    // This keeps the drive prefix, so "D:\Recordings" gives "D:".
                                    // A path shorter than two characters throws, and the catch
                                    // below logs it.
                                    string _DriveLetter = selectedVolume.recordingPath.Substring(0, 2);
                                    if (driveLetter == _DriveLetter)
                                    {
                                        selectedVolumeDisk = disk;
                                        // The break leaves only the inner loop, so the outer loop
                                        // still checks later disks, and a later disk with the same
                                        // letter replaces this match.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // InvokeAsync runs StateHasChanged on the renderer's synchronization context,
                    // because the awaited service calls above may resume elsewhere.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DiskSMARTInfoComponent OnAfterRenderAsync Exception :" + e.Message);
            }
        }

        public async ValueTask DisposeAsync()
        {
            performanceService.AsyncSMARTRefreshRequested -= Refresh;
            await Task.CompletedTask;
        }

        private async Task Refresh()
        {
            try
            {
                // Only the list is reloaded, so selectedVolumeDisk keeps the object chosen during
                // the first render.
                hddList = await performanceService.GetLocalHDDSMARTInfoLists();
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DiskSMARTInfoComponent Refresh Exception :" + e.Message);
            }
        }

        /// <summary>
        /// With a custom threshold, Data above 0 on an attribute that is OK shows Warning. In
        /// every other case, IsOK false gives Error and true gives Info.
        /// </summary>
        public Color getColor(Smart smart)
        {
            if (smart.customThreshold)
            {
                // With customThreshold set, IsOK true and Data 3 gives Warning, while IsOK true
                // and Data 0 falls through to Info.
                if (smart.IsOK && smart.Data > 0)
                {
                    return Color.Warning;
                }
                else
                {
                    if (!smart.IsOK)
                    {
                        return Color.Error;
                    }
                    else
                    {
                        return Color.Info;
                    }
                }
            }
            else
            {
                if (!smart.IsOK)
                {
                    return Color.Error;
                }
                else
                {
                    return Color.Info;
                }
            }
        }
    }
}
