/*
 * Provides a search box for the device tree that debounces typing before the filter reaches
 * VSSDeviceTreeView. Each change from the text field stores the raw text and restarts a one-shot
 * 300 ms timer. When the timer fires, the callback copies the latest text into the debounced term
 * on the component's dispatcher and re-renders. Only that debounced term is passed to the tree
 * view, and Dispose stops the last timer when the component is removed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using HealthMonitor.Server.Components.VSS.DeviceTree;
using MudBlazor;
using MudExtensions;
using System.Timers;
using System;

namespace HealthMonitor.Server.Components.VSS.DeviceTree
{
    public class VSSDeviceTree : ComponentBase, IDisposable
    {
        [Inject]
        private NavigationManager _navigationManager { get; set; }

        /// <summary>
        /// Raw text, bound back to the field so each keystroke shows at once.
        /// </summary>
        private string searchTerm = string.Empty;
        /// <summary>
        /// The value the tree view receives; it lags searchTerm until typing pauses for the delay.
        /// </summary>
        private string _debouncedSearchTerm = string.Empty;

        private System.Timers.Timer? _debounceTimer;
        private const int DebounceDelay = 300; // 延遲時間（毫秒）

        /// <summary>
        /// With Immediate set, this runs per keystroke. Typing "cam" with gaps under 300 ms creates
        /// three timers. The first two are stopped and disposed before they fire, and only the last
        /// fires, 300 ms after "m".
        /// </summary>
        private void OnSearchChanged(string newValue)
        {
            searchTerm = newValue;

            // 重置計時器
            _debounceTimer?.Stop();
            _debounceTimer?.Dispose();

            _debounceTimer = new System.Timers.Timer(DebounceDelay);
            _debounceTimer.Elapsed += OnDebounceTimerElapsed;
            // One-shot, so the filter updates once per pause rather than repeating every 300 ms.
            _debounceTimer.AutoReset = false;
            _debounceTimer.Start();
        }

        /// <summary>
        /// Raised on a timer thread, not the component's render context.
        /// </summary>
        private void OnDebounceTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            // 使用 InvokeAsync 確保在 UI 執行緒上更新
            InvokeAsync(() =>
            {
                // Reads searchTerm when the timer fires, so it picks up the newest text.
                _debouncedSearchTerm = searchTerm;
                StateHasChanged();
            });
        }

        public void Dispose()
        {
            _debounceTimer?.Stop();
            _debounceTimer?.Dispose();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddComponentParameter(1, "Value", searchTerm);
            builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
            builder.AddComponentParameter(3, "AdornmentIcon", Icons.Material.Filled.Search);
            builder.AddComponentParameter(4, "Class", "pa-1 device-filter-box");
            builder.AddComponentParameter(5, "Adornment", Adornment.Start);
            builder.AddComponentParameter(6, "Immediate", true);
            builder.AddComponentParameter(7, "Variant", Variant.Text);
            builder.AddComponentParameter(8, "Clearable", true);
            builder.AddComponentParameter(9, "AdornmentColor", Color.Dark);
            builder.AddComponentParameter(10, "Placeholder", "Search sources");
            builder.CloseComponent();
            builder.AddMarkupContent(11, "\r\n\r\n");

            builder.OpenComponent<MudScrollbar>(12);
            builder.AddComponentParameter(13, "Selector", ".server-device-tree");
            builder.AddComponentParameter(14, "Style", "height:4px;");
            builder.AddComponentParameter(15, "Width", 4);
            builder.AddComponentParameter(16, "Color", Color.Surface.ToDescriptionString());
            builder.AddComponentParameter(17, "BorderRadius", 4);
            builder.AddComponentParameter(18, "TrackColor", Color.Inherit.ToDescriptionString());
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\r\n\r\n");

            builder.OpenComponent<VSSDeviceTreeView>(20);
            // The tree view gets only the debounced value, so it sees a new filter once per pause
            // rather than on every keystroke.
            builder.AddComponentParameter(21, "SearchTerm", _debouncedSearchTerm);
            builder.CloseComponent();
        }
    }
}
