/*
 * Keeps a thread-safe in-memory map from device id to last known connection state and turns
 * repeated connected/disconnected readings into two timestamps. HealthCheckTime is set on first
 * sight as connected or on a change to connected, and LastOnlineTime on first sight as
 * disconnected or on a change to disconnected. UpdateAndGetTimestamps does the work, UpdateStates
 * feeds it in bulk, GetTimestamps reads without changing state, and RemoveDevice and
 * CleanupStaleDevices shrink the map. State lives only in this instance, so readings accumulate
 * only when callers share one instance.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Meltalix.Shared.Data.Models;

namespace Meltalix.Shared.Data.Service;

/// <summary>
/// 从设备列表数据中提取连接状态和时间戳信息
/// 这是一个纯数据处理服务，不访问Redis，只处理传入的数据
/// </summary>
public class DeviceConnectionStateService : IDeviceConnectionStateService
{
    private readonly ILogger<DeviceConnectionStateService> _logger;
    // 设备连接状态缓存：key = deviceId, value = (connected, timestamps)
    private readonly ConcurrentDictionary<string, DeviceConnectionState> _stateCache = new();

    public DeviceConnectionStateService(ILogger<DeviceConnectionStateService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 从设备数据中提取并更新连接状态，返回时间戳信息
    /// 实现逻辑：
    /// - 已连接→无连接：更新 LastOnlineTime，保留旧 HealthCheckTime
    /// - 无连接→已连接：更新 HealthCheckTime，保留旧 LastOnlineTime
    /// - 首次初始化：根据初始状态设置对应的时间戳
    /// </summary>
    public DeviceConnectionTimestamps UpdateAndGetTimestamps(string deviceId, bool currentConnected)
    {
        // A blank id yields an object with both times null rather than null itself, unlike
        // GetTimestamps.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return new DeviceConnectionTimestamps();
        }

        // Every field set in this call reuses one UTC timestamp, so those fields compare equal.
        var now = DateTime.UtcNow;

        // 更新或创建状态
        _stateCache.AddOrUpdate(
            deviceId,
            // 首次初始化
            _ =>
            {
                var newState = new DeviceConnectionState
                {
                    Connected = currentConnected,
                    LastUpdated = now
                };

                // 首次初始化时根据状态设置时间戳
                if (currentConnected)
                {
                    newState.HealthCheckTime = now;
                    _logger.LogDebug(
                        "Device {DeviceId} first seen as connected, setting HealthCheckTime",
                        deviceId);
                }
                else
                {
                    newState.LastOnlineTime = now;
                    _logger.LogDebug(
                        "Device {DeviceId} first seen as disconnected, setting LastOnlineTime",
                        deviceId);
                }

                return newState;
            },
            // 更新现有状态
            (_, existingState) =>
            {
                // For example, a device first seen connected at t1 gets HealthCheckTime t1. If it
                // is still connected at t2, only LastUpdated changes. When it disconnects at t3,
                // LastOnlineTime becomes t3 and t1 stays. When it reconnects at t4,
                // HealthCheckTime becomes t4 and t3 stays.
                var wasConnected = existingState.Connected;

                if (!wasConnected && currentConnected)
                {
                    // 无连接 → 已连接：更新心跳时间，保留在线时间
                    existingState.HealthCheckTime = now;
                    _logger.LogDebug(
                        "Device {DeviceId} transitioned to connected, updating HealthCheckTime",
                        deviceId);
                }
                else if (wasConnected && !currentConnected)
                {
                    // 已连接 → 无连接：更新在线时间，保留心跳时间
                    existingState.LastOnlineTime = now;
                    _logger.LogDebug(
                        "Device {DeviceId} transitioned to disconnected, updating LastOnlineTime",
                        deviceId);
                }

                // 保持状态不变的情况：不更新（这是正确的，防止误差）
                // - 已连接→已连接：心跳继续发生，但不需要更新 HealthCheckTime
                // - 无连接→无连接：保持断开状态，不需要更新 LastOnlineTime

                existingState.Connected = currentConnected;
                // LastUpdated moves on every reading, steady or not, and CleanupStaleDevices
                // judges staleness against it.
                existingState.LastUpdated = now;

                return existingState;
            });

        // 返回最新的时间戳
        if (_stateCache.TryGetValue(deviceId, out var state))
        {
            // Returns a copy, so callers cannot change the cached state through it.
            return new DeviceConnectionTimestamps
            {
                HealthCheckTime = state.HealthCheckTime,
                LastOnlineTime = state.LastOnlineTime
            };
        }

        return new DeviceConnectionTimestamps();
    }

    /// <summary>
    /// 批量更新设备连接状态
    /// </summary>
    public void UpdateStates(IEnumerable<(string deviceId, bool connected)> devices)
    {
        if (devices == null)
        {
            return;
        }

        foreach (var (deviceId, connected) in devices)
        {
            // The returned timestamps are discarded. Readings apply in sequence order, so a later
            // entry for the same id wins.
            UpdateAndGetTimestamps(deviceId, connected);
        }
    }

    /// <summary>
    /// 获取缓存中的时间戳信息（不更新状态）
    /// </summary>
    public DeviceConnectionTimestamps? GetTimestamps(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }

        if (_stateCache.TryGetValue(deviceId, out var state))
        {
            return new DeviceConnectionTimestamps
            {
                HealthCheckTime = state.HealthCheckTime,
                LastOnlineTime = state.LastOnlineTime
            };
        }

        return null;
    }

    /// <summary>
    /// 删除设备状态
    /// </summary>
    public bool RemoveDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        return _stateCache.TryRemove(deviceId, out _);
    }

    /// <summary>
    /// 清理过期的状态（超过指定时间未更新）
    /// </summary>
    public int CleanupStaleDevices(TimeSpan maxAge)
    {
        // A maxAge of zero removes every entry updated before this instant, and a maxAge longer
        // than the span since DateTime.MinValue throws.
        var threshold = DateTime.UtcNow - maxAge;
        var removedCount = 0;

        // ConcurrentDictionary allows removal while enumerating. TryRemove returns false when
        // another caller has already removed the entry, so that entry is not counted here.
        foreach (var kvp in _stateCache)
        {
            if (kvp.Value.LastUpdated < threshold && _stateCache.TryRemove(kvp.Key, out _))
            {
                removedCount++;
                _logger.LogDebug("Removed stale device {DeviceId} from connection state cache", kvp.Key);
            }
        }

        if (removedCount > 0)
        {
            _logger.LogInformation("Cleaned up {Count} stale devices from connection state cache", removedCount);
        }

        return removedCount;
    }
}

/// <summary>
/// 设备连接状态及时间戳的包装类
/// </summary>
public class DeviceConnectionTimestamps
{
    public DateTime? HealthCheckTime { get; set; }
    public DateTime? LastOnlineTime { get; set; }
}

/// <summary>
/// 内部类，用于维护设备的连接状态和时间戳
/// </summary>
internal class DeviceConnectionState
{
    public bool Connected { get; set; }
    public DateTime? HealthCheckTime { get; set; }
    public DateTime? LastOnlineTime { get; set; }
    public DateTime LastUpdated { get; set; }
}
