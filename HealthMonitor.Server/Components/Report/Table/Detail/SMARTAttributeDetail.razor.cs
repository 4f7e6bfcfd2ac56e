using HealthMonitor.LocalStorage.Models;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace HealthMonitor.Server.Components.Report.Table.Detail
{
    public partial class SMARTAttributeDetail
    {
        /// <summary>
        /// Must be set by the dialog caller; the markup reads Model, DriverLetters and Attributes
        /// without null checks.
        /// </summary>
        [Parameter]
        public HDD selectedVolumeDisk { get; set; }

        [Inject]
        private NavigationManager _navigationManager { get; set; }

        /// <summary>
        /// Attributes with a custom threshold show yellow once Data is above zero while IsOK is
        /// true; otherwise red when not OK, blue when OK. Non-custom attributes only switch
        /// between red and blue on IsOK.
        /// </summary>
        public MudBlazor.Color getColor(Smart smart)
        {
            // 設定 threshold 的 Attribute 顏色要黃色。
            if (smart.customThreshold) 
            {
            // smart.Data > 0 表示 Attribute 已經出現錯誤
                return smart.IsOK && smart.Data > 0 ? Color.Warning : !smart.IsOK ? Color.Error : Color.Info;
            }

            // IsOK == false 則是 device 官方 threshold，顏色要紅色
            return !smart.IsOK ? Color.Error : Color.Info ;
        }
    }
}
