/*
 * Server environment names and firmware download URL parts for each environment.
 */
namespace HealthMonitor.AWS.Service.Data
{
    public class ServerEnvironment
    {
        public const string Dev = "dev";
        public const string Prod = "prod";
        public const string Stage = "stage";

        public const string Dev_Vortex_FW_Url = "https://firmware.dev.camera-portal.example";
        public const string Prod_Vortex_FW_Url = "https://firmware.camera-portal.example";
        public const string Stage_Vortex_FW_Url = "https://firmware.stage.camera-portal.example";

        /// <summary>
        /// The paths begin with '/' and the base URLs have no trailing slash, so plain
        /// concatenation yields a full URL.
        /// </summary>
        public const string Firmware_Manifest = "/public/camera/firmware-manifest.json";
        public const string Firmware_Path = "/public/camera/";
    }
}
