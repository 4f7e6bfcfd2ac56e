/*
 * Machine-wide folder locations, file names and service-type names for the health monitoring
 * agent.
 */
namespace HealthMonitor.AWS.Service.Data
{
    public class LocalSetting
    {
        /// <summary>
        /// Rooted in the all-users application data folder, so every account on the machine shares
        /// the same profile directory.
        /// </summary>
        public static string ProfilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MELTALIX Inc" , "Health Monitoring");
        public const string HMCServerConfigFileName = "serverConfig.json";
        public const string HMAAgentConfigFileName = "agentConfig.json";
        /// <summary>
        /// Same text as the default serviceType in HMAConnectionConfig.
        /// </summary>
        public const string DeviceMangger = "DEVICEMANAGER";
        public const string VSS = "VSS";
        public const string DeviceMangerFolder = "Device Manager";
        public const string VSSFolder = "VSS";
        /// <summary>
        /// Both folders sit under the all-users Documents folder, apart from ProfilePath.
        /// </summary>
        public static string PublicFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "MELTALIX Inc", "Device Manager", "Cloud Firmware");
        public static string VPPCommandFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "MELTALIX Inc", "Device Manager", "VPP Portal");



    }

}
