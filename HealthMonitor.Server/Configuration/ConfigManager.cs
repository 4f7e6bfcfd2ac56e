using System.Reflection;
using Meltalix.Service;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Server.Configuration
{
    /// <summary>
    /// The program's settings from config.ini (the Server and VMS sections). The VSS server is the
    /// local one, reached with the VMS account and its decrypted ticket.
    /// </summary>
    public class ConfigManager : IConfigManager
    {
        private readonly IConfiguration _configuration;

        public ConfigManager(IConfiguration configuration)
        {
            _configuration = configuration;
            DBBackupDays = _configuration.GetValue("Server:DBBackupDays", DataRetentionDay.DAY);
            LogBackupDays = _configuration.GetValue("Server:LogBackupDays", DataRetentionDay.DAY);
            var ticket = _configuration["VMS:Ticket"];
            server = new VSSServer
            {
                ip = "127.0.0.1",
                port = _configuration.GetValue<int>("VMS:port"),
                account = _configuration["VMS:UserName"],
                password = string.IsNullOrEmpty(ticket) ? ticket : AuthHelper.AesDecrypt(ticket)
            };
        }

        public int Port => _configuration.GetValue<int>("Server:Port");
        public VSSServer server { get; }
        public string DBPath => _configuration["Server:DBPath"];
        public string Environment => _configuration["Server:Environment"];
        public int OverviewRefreshRateSec => _configuration.GetValue("Server:OverviewRefreshRateSec", 5);
        public int APIRefreshRateSec => _configuration.GetValue("Server:APIRefreshRateSec", 60);
        public string ApplicationVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        public string UserAgentName => $"HealthMonitor/{ApplicationVersion}";
        public int DBBackupDays { get; set; }
        public int LogBackupDays { get; set; }

        /// <summary>
        /// LogPath/ApplicationName is the folder Program writes the logs to: Server:LogPath/Health
        /// Monitoring, or Logs beside the program when no LogPath is set.
        /// </summary>
        public string LogPath => string.IsNullOrEmpty(_configuration["Server:LogPath"]) ? AppContext.BaseDirectory : _configuration["Server:LogPath"];
        public string ApplicationName => string.IsNullOrEmpty(_configuration["Server:LogPath"]) ? "Logs" : "Health Monitoring";
    }
}
