/*
 * Renders a card of device counts: a title with a clickable total, then clickable Online and
 * Offline tiles and an optional Recording tile, or a pulsing skeleton while loading. The parent
 * passes in the counts and the click callbacks. ShouldRender compares the displayed parameters
 * with a snapshot taken at the last accepted render. When nothing displayed has changed, the
 * re-render is skipped.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HealthMonitor.Server.Components.Composite;

public class DeviceStatisticsCard : ComponentBase
{
    [Parameter]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public int TotalCount { get; set; } = 0;

    [Parameter]
    public int OnlineCount { get; set; } = 0;

    [Parameter]
    public int OfflineCount { get; set; } = 0;

    [Parameter]
    public int RecordingCount { get; set; } = 0;

    [Parameter]
    public bool ShowRecording { get; set; } = false;

    [Parameter]
    public bool IsLoading { get; set; } = false;

    [Parameter]
    public EventCallback OnTotalClick { get; set; }

    [Parameter]
    public EventCallback OnOnlineClick { get; set; }

    [Parameter]
    public EventCallback OnOfflineClick { get; set; }

    [Parameter]
    public EventCallback OnRecordingClick { get; set; }

    [Inject]
    private NavigationManager _navigationManager { get; set; } = default!;
    /// <summary>
    /// This is the snapshot from the last render that ShouldRender allowed. The -1 count sentinels
    /// differ from a count of 0, so the first ShouldRender call reports a change even when every
    /// count is 0.
    /// </summary>
    private string _previousTitle = string.Empty;
    private int _previousTotalCount = -1;
    private int _previousOnlineCount = -1;
    private int _previousOfflineCount = -1;
    private int _previousRecordingCount = -1;
    private bool _previousIsLoading = true;
    private bool _previousShowRecording = false;

    /// <summary>
    /// The callbacks are not compared. If a parent swaps only a handler, the rendered tiles keep
    /// the handler captured at the last render. Any new displayed parameter must be added both here
    /// and to the snapshot fields.
    /// </summary>
    protected override bool ShouldRender()
    {
        var hasChanged = _previousIsLoading != IsLoading ||
                         _previousTitle != Title ||
                         _previousTotalCount != TotalCount ||
                         _previousOnlineCount != OnlineCount ||
                         _previousOfflineCount != OfflineCount ||
                         _previousRecordingCount != RecordingCount ||
                         _previousShowRecording != ShowRecording;

        // The snapshot is refreshed only on a change, so later calls with the same values keep
        // returning false.
        if (hasChanged)
        {
            _previousIsLoading = IsLoading;
            _previousTitle = Title;
            _previousTotalCount = TotalCount;
            _previousOnlineCount = OnlineCount;
            _previousOfflineCount = OfflineCount;
            _previousRecordingCount = RecordingCount;
            _previousShowRecording = ShowRecording;
        }

        return hasChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The body comes from BuildCardContent. Because of this, the loading state and the data
        // state share the same outer card and content frames.
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Class", "simple-card");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(4);
            card.AddComponentParameter(5, "Class", "pa-4");
            card.AddAttribute(6, "ChildContent", (RenderFragment)BuildCardContent);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder content)
    {
        // While loading, only a 120px skeleton is emitted and the method returns, so no counts or
        // click handlers are rendered.
        if (IsLoading)
        {
            content.OpenComponent<MudSkeleton>(7);
            content.AddComponentParameter(8, "Animation", Animation.Pulse);
            content.AddComponentParameter(9, "Height", "120px");
            content.CloseComponent();
            return;
        }

        content.OpenElement(10, "div");
        content.AddAttribute(11, "class", "card-layout");

        content.OpenElement(12, "div");
        content.AddAttribute(13, "class", "card-header-simple");

        content.OpenComponent<MudText>(14);
        content.AddComponentParameter(15, "Typo", Typo.subtitle1);
        content.AddComponentParameter(16, "Class", "card-title-simple");
        content.AddAttribute(17, "ChildContent", (RenderFragment)(title => title.AddContent(18, Title)));
        content.CloseComponent();

        content.OpenComponent<MudText>(20);
        content.AddComponentParameter(21, "Typo", Typo.subtitle1);
        content.AddComponentParameter(22, "Class", "total-count-simple");
        // EventCallback.Factory.Create wraps the parameterless OnTotalClick as a MouseEventArgs
        // callback bound to this component. MudText receives it as an onclick attribute.
        content.AddComponentParameter(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTotalClick));
        content.AddAttribute(24, "ChildContent", (RenderFragment)(total => total.AddContent(25, TotalCount)));
        content.CloseComponent();

        content.CloseElement();

        content.OpenElement(27, "div");
        content.AddAttribute(28, "class", "status-row-simple");

        content.OpenElement(29, "div");
        content.AddAttribute(30, "class", "status-card online-card");
        content.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOnlineClick));
        // The tile heading is static markup, and only the count below it changes.
        content.AddMarkupContent(32, "<div class=\"status-header\"><span class=\"status-title\">Online</span></div>");
        content.OpenElement(33, "div");
        content.AddAttribute(34, "class", "status-number-large");
        content.AddContent(35, OnlineCount);
        content.CloseElement();
        content.CloseElement();

        content.OpenElement(37, "div");
        content.AddAttribute(38, "class", "status-card offline-card");
        content.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOfflineClick));
        content.AddMarkupContent(40, "<div class=\"status-header\"><span class=\"status-title\">Offline</span></div>");
        content.OpenElement(41, "div");
        content.AddAttribute(42, "class", "status-number-large");
        content.AddContent(43, OfflineCount);
        content.CloseElement();
        content.CloseElement();

        // The Recording tile has its own sequence numbers, so toggling ShowRecording inserts or
        // removes only this subtree.
        if (ShowRecording)
        {
            content.OpenElement(44, "div");
            content.AddAttribute(45, "class", "status-card recording-card");
            content.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRecordingClick));
            content.AddMarkupContent(47, "<div class=\"status-header\"><span class=\"status-title\">Recording</span></div>");
            content.OpenElement(48, "div");
            content.AddAttribute(49, "class", "status-number-large");
            content.AddContent(50, RecordingCount);
            content.CloseElement();
            content.CloseElement();
        }

        // Closes the status row, then the outer card-layout div.
        content.CloseElement();
        content.CloseElement();
    }
}
