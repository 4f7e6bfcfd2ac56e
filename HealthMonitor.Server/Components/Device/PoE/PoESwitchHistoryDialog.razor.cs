/*
 * Dialog that shows one PoE switch's history: a title bar with a back button and the switch name,
 * above a PoEHistoryTable. The switch comes in as the poESwitch parameter and reaches the table
 * through a CascadingValue, not a direct parameter. The back button cancels the dialog through the
 * cascaded dialog instance. Loading, refreshing and event subscription all happen inside the
 * table; this dialog only lays it out.
 */
using MudBlazor;
using HealthMonitor.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Meltalix.Shared.ServiceAPILib.Services;
using Meltalix.Shared.Data.Models;
using Meltalix.Shared.Data.Dto;
using HealthMonitor.Shared.Utils;
using HealthMonitor.LocalStorage.Repository;

namespace HealthMonitor.Server.Components.Device.PoE;

public class PoESwitchHistoryDialog : ComponentBase, IAsyncDisposable
{
    #region ==================== 自訂變數 ====================

    /// <summary>
    /// Flipped to false on the first OnAfterRenderAsync.
    /// </summary>
    public bool FirstRender { get; set; } = true;

    #endregion

    #region ==================== 自訂Attribute ====================

    /// <summary>
    /// Cascaded by MudBlazor's dialog host; Cancel uses it to close this dialog as cancelled.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;


    /// <summary>
    /// Must be set when the dialog is shown: the title reads its Name and the cascade passes it to
    /// the table.
    /// </summary>
    [Parameter] public PoESwitch poESwitch { get; set; } = default!;

    [Inject]
    private ILogger<PoESwitchHistoryDialog> _logger { get; set; } = default!;
    [Inject]
    private IPoEService PoEService { get; set; } = default!;

    [Inject]
    private IPoERepository PoERepository { get; set; } = default!;

    [Inject]
    private NavigationManager _navigationManager { get; set; } = default!;

    #endregion


    #region ==================== UI Action事件 ==========================

    /// <summary>
    /// Closes the dialog with a cancelled result; the back button is bound to it.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    #endregion

    #region ==================== Component生命週期 ====================

    /// <summary>
    /// 元件初始化時或參數變更時觸發
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    /// <summary>
    /// 在元件的 DOM 運行時呼叫
    /// </summary>
    /// <param name="firstRender"></param>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Runs once; later renders leave FirstRender as it is.
            if (firstRender)
            {
                // 標記此方法已執行
                FirstRender = false;             

                // Requests one more render after the first so the changed FirstRender takes
                // effect.
                await InvokeAsync(StateHasChanged);

            }

        }
        catch (Exception Exception)
        {
            _logger.LogError(Exception, $"VSSDeviceHistoryDialog OnAfterRenderAsync Exception :{Exception.Message}");
        }
    }

    /// <summary>
    /// 非同步處置
    /// </summary>
    /// <returns></returns>
    public async ValueTask DisposeAsync()
    {

        // Nothing to release; the table nested inside handles its own event unsubscription.
        await Task.CompletedTask;
    }

    #endregion

    #region ==================== 畫面配置 ====================

    /// <summary>
    /// 繪製對話框：標題列與歷史資料表
    /// </summary>
    /// <param name="builder"></param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Written with its namespace because inside this class the bare name MudDialog refers to
        // the cascaded property, not the component type.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(2);
            title.AddComponentParameter(3, "Row", true);
            title.AddComponentParameter(4, "Spacing", 0);
            title.AddComponentParameter(5, "ChildContent", (RenderFragment)(stack =>
            {
                // 返回按鈕
                stack.OpenComponent<MudIconButton>(6);
                // MudIconButton accepts raw SVG path markup as its Icon value.
                stack.AddComponentParameter(7, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
                stack.AddComponentParameter(8, "Color", Color.Inherit);
                stack.AddComponentParameter(9, "Class", "pa-0");
                stack.AddComponentParameter(10, "Edge", Edge.Start);
                // Clicking the icon button calls Cancel, closing the dialog.
                stack.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(13);
                stack.AddComponentParameter(14, "Spacing", 0);
                stack.AddComponentParameter(15, "Class", "px-2");
                stack.AddComponentParameter(16, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<MudText>(17);
                    inner.AddComponentParameter(18, "Typo", Typo.subtitle1);
                    inner.AddComponentParameter(19, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenElement(20, "b");
                        // Title is the switch name followed by a fixed suffix, e.g. Name
                        // "Switch-A" gives "Switch-A History Status".
                        text.AddContent(21, poESwitch.Name + " History Status");
                        text.CloseElement();
                    }));
                    inner.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            title.CloseComponent();
        }));
        builder.AddComponentParameter(22, "DialogContent", (RenderFragment)(content =>
        {
            // Cascades the switch by type, so PoEHistoryTable's PoESwitch cascading parameter
            // receives this value.
            content.OpenComponent<CascadingValue<PoESwitch>>(23);
            content.AddComponentParameter(24, "Value", poESwitch);
            content.AddComponentParameter(25, "ChildContent", (RenderFragment)(cascade =>
            {
                // The table gets no parameters here; the cascaded switch is all it needs to load
                // its data.
                cascade.OpenComponent<PoEHistoryTable>(26);
                cascade.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion
}
