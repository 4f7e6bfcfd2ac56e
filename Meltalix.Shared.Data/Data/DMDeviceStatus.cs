/*
 * Holds a device's account, action, authorization and connection states. DMDevice checks
 * auth_status and connect_status, and strips password when it serializes.
 */
namespace Meltalix.Shared.Data.Data
{
    public class DMDeviceStatus
    {
        public string acc { get; set; }
        public string action_status { get; set; }
        public string action_update { get; set; }
        public string auth_status { get; set; }
        public string auth_update { get; set; }
        public string connect_status { get; set; }
        public string connect_update { get; set; }
        public string id { get; set; }
        public string pass { get; set; }
        public string password { get; set; }
    }
}
