/*
 * Defines the data shapes behind the agent service dialogs: a login form whose required and email
 * attributes drive validation, and a holder for a list of organizations plus the organization and
 * site currently chosen from it.
 */
using HealthMonitor.Core.SignalR;
using HealthMonitor.Server.Components.Layout;
using MudBlazor;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Server.Components.Setting;

public class AgentServiceLoginForm
{
    [Label("Email")]
    public string hmServerType { get; set; }

    [Required]
    [Label("Email")]
    [EmailAddress]
    public string email { get; set; }

    [Required]
    [Label("Password")]
    public string password { get; set; }

    [Label("IP")]
    public string ip { get; set; }

    [Label("Port")]
    public int port { get; set; }
}

public class ServiceOrganizationSiteForm
{
    /// <summary>
    /// The available choices; selectedOrganization and selectedSite hold the current pick.
    /// </summary>
    public List<Shared.Persistence.Vortex.Organization> organizations { get; set; }

    public Shared.Persistence.Vortex.Organization selectedOrganization { get; set; }

    public Shared.Persistence.Vortex.Site selectedSite { get; set; }
}
