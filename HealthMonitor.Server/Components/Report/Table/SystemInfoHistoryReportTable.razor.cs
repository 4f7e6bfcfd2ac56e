/*
 * Shows a parent-supplied list of system info history entries as a report table. On the first
 * render it asks the shared UI service to refresh the report and then re-renders. Picking an entry
 * opens a dialog with that entry's disk content.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Server.Components.Report.Dto;
using HealthMonitor.Server.Components.Report.Table.Detail;
using HealthMonitor.Shared.Service;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using static HealthMonitor.Shared.Utils.PageGridConfig;
using static HealthMonitor.Shared.Utils.PageHelper;
namespace HealthMonitor.Server.Components.Report.Table
{
    public partial class SystemInfoHistoryReportTable : ComponentBase, IAsyncDisposable
    {
        [Inject] private ILogger<SystemInfoHistoryReportTable> _logger { get; set; } = default!;
        [Inject] IUIService UIService { get; set; } = default!;
        /// <summary>
        /// Set by the parent component. The empty-list default gives the table a list even when the
        /// parent never sets it.
        /// </summary>
        [Parameter] public List<SystemInfoHistory> deviceHistories { get; set; } = new();
        [Parameter] public ReportDataType dataType { get; set; }
        [Parameter] public SystemInfoType infoType { get; set; }
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private NavigationManager _navigationManager { get; set; } = default!;
        /// <summary>
        /// Cascaded from an ancestor rather than passed as a normal parameter.
        /// </summary>
        [CascadingParameter] public bool dataLoading { get; set; } = default!;
        /// <summary>
        /// Starts true and turns false once the first render has finished.
        /// </summary>
        public bool FirstRender { get; set; } = true;   
        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Runs only on the first render, because StateHasChanged below triggers another
                // render that would otherwise start a new refresh each time.
                if (firstRender)
                {
                    FirstRender = false;
                    await UIService.InvokeReportRefreshAsync();
                    // InvokeAsync runs StateHasChanged on the renderer's synchronization context,
                    // and only after the refresh call has returned.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so a failed refresh does not fault the render
                // cycle.
                _logger.LogError(ex, $"SystemInfoHistoryReportTable OnAfterRenderAsync Exception :{ex.Message}");
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }

        public async Task ShowDialog(SystemInfoHistory infoHistory)
        {
            var options = new DialogOptions
            {
                CloseOnEscapeKey = true,
                MaxWidth = MaxWidth.Medium,
                FullWidth = true
            };

            // Typed parameters bind the entry's hddContent to the detail component's
            // selectedVolumeDisk property.
            var parameters = new DialogParameters<SMARTAttributeDetail>
            {
                { x => x.selectedVolumeDisk, infoHistory.hddContent }
            };

            // The dialog title falls back to an empty string when Name is null. Show opens the
            // dialog without waiting for it to close.
            DialogService.Show<SMARTAttributeDetail>(infoHistory.Name ?? "", parameters, options); 
        }

        public async Task ClearTable()
        {
            try
            {
                // Only re-renders with whatever deviceHistories currently holds. It changes no
                // data itself.
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SystemInfoHistoryReportTable ClearTable Exception :{ex.Message}");
            }
        }
    }
}
