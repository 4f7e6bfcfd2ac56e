namespace HealthMonitor.Shared.Dto;

/// <summary>
/// Kind of change reported for a device record; None means no action.
/// </summary>
public enum DeviceAction {
    Insert,
    Update,
    Delete,
    History,
    /// <summary>
    /// Sent when any device's HealthStatus topology type changes.
    /// </summary>
    TopologyChange, // 誰的 HealthStatus TopologyType 有改變就會發此訊息
    FindMySwitch, // 尋找這張網卡有掛在哪個Switch Tag之下
    None,
    Add = Insert,
    Edit = Update
}
