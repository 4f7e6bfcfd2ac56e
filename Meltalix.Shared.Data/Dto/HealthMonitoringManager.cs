/*
 * String constants for health-monitoring server kinds, each code paired with a display name, and
 * for server and service type codes.
 */
using Meltalix.Shared.Data.Data;

namespace Meltalix.Shared.Data.Dto
{
    public static class HMServerType
    {
        public const string HMC = "HMC";
        public const string HMC_FullName = "Health Monitoring Center";

        public const string VPP = "VPP";
        public const string VPP_FullName = "MELTALIX Premium Partner Portal";
    }

    public static class ServerTypeDefine
    {
        public const string Devicemanager = "DEVICEMANAGER";

        public const string Vss = "VSS";
        public const string LinuxNvr = "LINUX_NVR";
        public const string WindowsNvr = "WINDOWS_NVR";
    }

    public static class ServiceTypeDefine
    {
        /// <summary>
        /// Same strings as ServerTypeDefine.Devicemanager and Vss, so codes from either class
        /// compare equal.
        /// </summary>
        public const string Devicemanager = "DEVICEMANAGER";

        public const string Vss = "VSS";
    }
}
