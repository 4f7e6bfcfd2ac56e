using Meltalix.Shared.Data.Data;

namespace Meltalix.Shared.ServiceAPILib.Services.Query;

/// <summary>
/// 設備查詢服務介面 - 提供設備樹的各種查詢功能
/// </summary>
public interface IDeviceQueryService
{
    /// <summary>
    /// 依設備類型過濾
    /// </summary>
    List<VSSDevice> FilterByType(HMdeviceTreeResp deviceTree, VSSDeviceType deviceType);

    /// <summary>
    /// 依狀態過濾 (Disconnected/Connected)
    /// </summary>
    Task<List<VSSDevice>> FilterByStatusAsync(
        List<VSSDevice> devices,
        DeviceFilterType filterType);

    /// <summary>
    /// 展平設備樹為一維清單
    /// </summary>
    IEnumerable<VSSDevice> FlattenTree(VSSDevice root);

    /// <summary>
    /// 清除已刪除的設備 (isDeleted = true)
    /// </summary>
    List<VSSDevice> RemoveDeletedDevices(List<VSSDevice> devices);

    /// <summary>
    /// 清除子節點 (無效設備)
    /// 包含 DeviceChannel 的清除邏輯，保留特定的子設備
    /// </summary>
    List<VSSDevice> SortAndFilterChildren(List<VSSDevice> children);
}
