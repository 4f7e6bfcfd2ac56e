/*
 * Slash-separated parameter names for the HMC endpoint, the FRP server and the remote access
 * config.
 */
namespace HealthMonitor.AWS.Service.Data
{
    public class ParameterStore
    {
        public const string HMCEndPoint = "/vpp/vss/parameter";
        public const string FRPSEndPoint = "/vpp/vss/frps/parameter";
        public const string RemoteAccessConfig = "/vpp/hma/remoteAccess/config";
    }
}
