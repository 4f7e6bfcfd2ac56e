using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;

namespace Meltalix.Shared.ServiceAPILib.Services.Statistics;

/// <summary>
/// 設備統計計算器介面
/// </summary>
public interface IDeviceStatisticsCalculator
{
    /// <summary>
    /// 計算設備統計資訊
    /// </summary>
    /// <param name="root">根設備節點</param>
    /// <param name="isRootServer">是否為根伺服器節點 (根伺服器類型不計入 TotalDevices)</param>
    DeviceExtendInfo Calculate(VSSDevice root, bool isRootServer = false);

    /// <summary>
    /// 從設備樹計算統計資訊（自動判斷根節點是否為伺服器）
    /// </summary>
    DeviceExtendInfo CalculateForDeviceTree(HMdeviceTreeResp deviceTreeResp);
}
