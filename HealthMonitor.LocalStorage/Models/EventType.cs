namespace HealthMonitor.LocalStorage.Models
{
    /// <summary>
    /// Kind of a NotifyHistory row, stored as an integer. A writer and a reader that name one
    /// event two ways share one value.
    /// </summary>
    public enum EventType
    {
        SMART = 0,
        LocalVSSLoginError = 1,
        LocalVSSRecordingError = 2,
        LoginError = 3,
        LoginFail = LocalVSSLoginError,
        RecordingError = LocalVSSRecordingError,
        LOGIN = LoginError
    }
}
