using Meltalix.Shared.Data.Data;

namespace Meltalix.Shared.ServiceAPILib.Services.Cache;

/// <summary>
/// VSS 資料快取服務 - 負責設備樹和 HDD 資訊的快取管理
/// </summary>
public interface IVSSCacheService
{
    /// <summary>
    /// 取得或建立設備樹快取
    /// </summary>
    /// <param name="server">VSS 伺服器</param>
    /// <param name="useCache">是否使用快取</param>
    /// <param name="factory">建立快取的工廠方法</param>
    /// <param name="expiration">快取過期時間（非滑動過期）</param>
    Task<HMdeviceTreeResp> GetOrCreateDeviceTreeAsync(
        VSSServer server,
        bool useCache,
        Func<Task<HMdeviceTreeResp>> factory,
        TimeSpan? expiration = null);

    /// <summary>
    /// 取得或建立 HDD 資訊快取
    /// </summary>
    Task<List<ServerHDDInfo>> GetOrCreateHDDInfoAsync(
        VSSServer server,
        bool useCache,
        Func<Task<List<ServerHDDInfo>>> factory,
        TimeSpan? expiration = null);

    /// <summary>
    /// 根據 UID 查找設備
    /// </summary>
    VSSDevice? FindDeviceByUID(string nodeUID);

    /// <summary>
    /// 清除指定伺服器的快取
    /// </summary>
    Task InvalidateCacheAsync(VSSServer server);

    /// <summary>
    /// 清除所有快取
    /// </summary>
    Task InvalidateAllCachesAsync();

    /// <summary>
    /// 取得設備樹最後更新時間
    /// </summary>
    DateTime? GetDeviceTreeUpdateTime(VSSServer server);
}
