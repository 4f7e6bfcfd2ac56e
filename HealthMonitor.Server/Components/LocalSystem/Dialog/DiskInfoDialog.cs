/*
 * Shows a MudBlazor dialog for one volume, with a single Cancel action. Its body is a placeholder
 * skeleton during the first render and the SMART info component for the chosen volume afterwards.
 * The FirstRender flag ties the two: BuildRenderTree reads it to pick the body, and
 * OnAfterRenderAsync clears it once the first render has finished and asks for another render.
 * That second pass swaps the skeleton for the real content. The dialog instance comes from the
 * cascading MudDialog parameter, which Cancel uses to close it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Data;
using MudBlazor;
using HealthMonitor.Shared.Service;
using Meltalix.Shared.ServiceAPILib.Services;
using Newtonsoft.Json;
using System.Text.Json;
using System.Text.Encodings.Web;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Components.LocalSystem.Dialog
{
    public class DiskInfoDialog : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private ILogger<DiskInfoDialog> _logger { get; set; } = default!;

        [Inject] 
        private NavigationManager _navigationManager{get;set;}=default!;
        [Inject]
        private IPerformanceService performanceService { get; set; } = default!;

        /// <summary>
        /// 每次刷新秒數(單位 : 秒)
        /// </summary>
        [Parameter]
        public int delaySec { get; set; } = 1;

        /// <summary>
        /// 跟MudDialog別的Dialog component使用超久所以沒新的MudDialog實體, 避免Dialog任務結束時影響到其他的
        /// </summary>
        [CascadingParameter]
        private MudBlazor.IMudDialogInstance MudDialog { get; set; } = default!;
        /// <summary>
        /// 選擇的 Volume
        /// </summary>
        [Parameter]
        public VolumeList volumeList { get; set; } = new VolumeList()!;
        /// <summary>
        /// Starts true so the first BuildRenderTree pass draws only the skeleton; it is only ever
        /// set to false, and only by OnAfterRenderAsync.
        /// </summary>
        public bool FirstRender { get; set; } = true;
        private void Submit() => MudDialog.Close(DialogResult.Ok(true));
        private void Cancel() => MudDialog.Cancel();
        protected override void OnInitialized()
        {
            base.OnInitialized();
        }
        /// <summary>
        /// Runs after each render but acts only on the first. Clearing FirstRender alone would not
        /// redraw, so StateHasChanged is queued through InvokeAsync to trigger the pass that shows
        /// the SMART component; exceptions are logged rather than thrown.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    FirstRender = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "DiskInfoDialog OnAfterRenderAsync Exception :" + e.Message);
            }
        }
        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }
        /// <summary>
        /// 畫面內容
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
            {
                if (FirstRender)
                {
                    content.OpenComponent<MudSkeleton>(2);
                    content.CloseComponent();
                    return;
                }
                content.OpenComponent<DiskSMARTInfoComponent>(3);
                content.AddComponentParameter(4, "selectedVolume", volumeList);
                content.CloseComponent();
            }));
            // The button calls MudDialog.Cancel, so whoever opened this dialog receives a canceled
            // result rather than the Ok(true) that Submit would produce.
            builder.AddAttribute(5, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(6);
                actions.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, "Cancel")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

    }
}
