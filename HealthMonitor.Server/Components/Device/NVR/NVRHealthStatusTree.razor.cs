/*
 * Turns an NVR health response into indented JSON text for display, and supplies helpers that
 * express its memory usage as text, as a percentage and as a threshold colour. After the first
 * render, the bound response is serialized with Newtonsoft.Json and re-indented. The result is
 * stored in nvrContent, and a re-render is requested so the markup can show it. Failures in this
 * step are logged rather than thrown.
 */
using HealthMonitor.Shared.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using Newtonsoft.Json;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;

namespace HealthMonitor.Server.Components.Device.NVR
{
    public partial class NVRHealthStatusTree : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private ILogger<NVRHealthStatusTree> _logger { get; set; } = default!;
        [Parameter]
        public NVRRespStats nvrHealthStatusResp { get; set; }
        public string nvrContent { get; set; } = string.Empty;

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        /// <summary>
        /// The work runs only on the first render, and StateHasChanged then schedules a second
        /// render that shows the text. If serialization fails, the error is logged and nvrContent
        /// keeps its empty default.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    FirstRender = false;
                    nvrContent = JsonPrettify(JsonConvert.SerializeObject(nvrHealthStatusResp));
                    await InvokeAsync(() => StateHasChanged());
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "NVRHealthStatusTree OnAfterRenderAsync Exception :" + e.Message);
            }
            return;
        }

        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Copies every token from the reader into a writer set to indented formatting, so the
        /// input must be valid JSON or the reader throws.
        /// </summary>
        public static string JsonPrettify(string json)
        {
            using (var stringReader = new StringReader(json))
            using (var stringWriter = new StringWriter())
            {
                var jsonReader = new JsonTextReader(stringReader);
                var jsonWriter = new JsonTextWriter(stringWriter) { Formatting = Newtonsoft.Json.Formatting.Indented };
                jsonWriter.WriteToken(jsonReader);
                return stringWriter.ToString();
            }
        }
        [Inject]
        private NavigationManager _navigationManager { get; set; } = default!;

        public bool FirstRender { get; set; } = true;

        // Helper methods for the tree structure
        private Color GetUsageColor(double percentage)
        {
            // Arms are tested from the top down, so 85 gives Error, exactly 80 also gives Error,
            // 65 gives Warning and 59.9 gives Success.
            return percentage switch
            {
                >= 80 => Color.Error,
                >= 60 => Color.Warning,
                _ => Color.Success
            };
        }

        private string GetMemoryUsageText()
        {
            // Shows "N/A" when either the response or its memory section is null.
            if (nvrHealthStatusResp?.memoryUsage == null) return "N/A";
            var usedGB = Math.Round(PageHelper.ConvertSize(nvrHealthStatusResp.memoryUsage.used, "GB"), 2);
            var totalGB = Math.Round(PageHelper.ConvertSize(nvrHealthStatusResp.memoryUsage.total, "GB"), 2);
            // A total of zero or less reports 0% so the division is never reached.
            var percentage = nvrHealthStatusResp.memoryUsage.total > 0
                ? Math.Round((nvrHealthStatusResp.memoryUsage.used / nvrHealthStatusResp.memoryUsage.total * 100), 1)
                : 0;
            return $"{usedGB} GB / {totalGB} GB ({percentage}%)";
        }

        private double GetMemoryUsagePercentage()
        {
            // Missing data or a non-positive total returns 0, which GetUsageColor maps to Success.
            if (nvrHealthStatusResp?.memoryUsage == null || nvrHealthStatusResp.memoryUsage.total <= 0)
                return 0;
            return (nvrHealthStatusResp.memoryUsage.used / nvrHealthStatusResp.memoryUsage.total) * 100;
        }
    }
}
