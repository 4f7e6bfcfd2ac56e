/*
 * Relative API paths; {0} and {1} are string.Format slots, so organization 12 and site 3 turn
 * RESELLER_ADD_DEVICES into /api/reseller/organizations/12/sites/3/devices.
 */
namespace HealthMonitor.Shared.Persistence.Http;

public static class HMCCommand {
    public const string RESELLER_AUTH = "/auth/reseller/token";
    public const string RESELLER_REFRESHTOKEN = "/auth/reseller/refreshtoken";
    public const string RESELLER_ORGANIZATIONS = "/api/reseller/organizations";
    public const string RESELLER_ADD_OBMSERVICES = "/api/hmc/organizations/{0}/sites/{1}/services";
    public const string RESELLER_ADD_DEVICES = "/api/reseller/organizations/{0}/sites/{1}/devices";
    public const string RESELLER_REMOVE_OBMSERVICES = "/api/hmc/services/logout";
}
