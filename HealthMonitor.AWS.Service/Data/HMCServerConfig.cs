/*
 * Holds the server address read from a server configuration file.
 */
namespace HealthMonitor.AWS.Service.Data
{
    public class HMCServerConfig
    {
        public string serverUrl { get; set; }
    }
}
