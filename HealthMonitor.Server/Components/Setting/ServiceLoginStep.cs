/*
 * The steps of service login, declared in order: Login, then OrganizationSite.
 */
namespace HealthMonitor.Server.Components.Setting;

public enum ServiceLoginStep
{
    Login,
    OrganizationSite
}
