namespace HealthMonitor.Shared.Persistence.Models;

/// <summary>
/// Recording modes; members have no explicit numbers, so reordering changes their values.
/// </summary>
public enum RecordingMode
{
    Alarm, // 告警錄影
    Continuous, // 持續錄影
    Custom, // 自訂錄影
    Defaultschedule, // 預設錄影
    Event, // 事件錄影
    Manual , // 手動錄影
    Motiondetection, // 移動偵測錄影
    Off, // 關閉錄影
    Scheduled, // 排程錄影
}
