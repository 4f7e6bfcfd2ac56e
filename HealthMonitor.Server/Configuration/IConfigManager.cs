/*
 * Read access to server configuration: port, server record, storage paths, application identity,
 * refresh intervals in seconds and environment. Only the two backup retention day counts are also
 * settable.
 */
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Server.Configuration{
    public interface IConfigManager
    {
        int Port { get; }
        VSSServer server { get; }
        string LogPath { get; }
        string DBPath { get; }
        string ApplicationName { get; }
        int OverviewRefreshRateSec { get; }
        int APIRefreshRateSec { get; }
        string Environment { get; }
        string ApplicationVersion { get; }
        string UserAgentName { get; }
        int DBBackupDays { get; set; }
        int LogBackupDays { get; set; } 
    }
}
