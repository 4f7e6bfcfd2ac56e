namespace HealthMonitor.LocalStorage.Models
{
    /// <summary>
    /// Stored as an integer. The upper-case and other spellings are the names other parts use for
    /// the same values.
    /// </summary>
    public enum HealthStatus
    {
        Healthy = 0,
        Unhealthy = 1,
        Warning = 2,
        Critical = 3,
        Error = 4,
        HEALTHY = Healthy,
        UnHealthy = Unhealthy,
        ERROR = Error,
        Bad = Critical
    }
}
