/*
 * Holds an organization's flags and its list of sites, where each site has only an id and a name;
 * the lowercase property names are used as they stand.
 */
using System.Collections.Generic;

using HealthMonitor.Shared.Persistence.Vortex;

namespace HealthMonitor.Shared.Persistence.Vortex
{
    public class Organization
    {
        public string? organizationID { get; set; }
        public string? organizationName { get; set; }
        public string? organizationOwner { get; set; }
        public bool enableRemoteAccess { get; set; }
        public bool isFreePlan { get; set; }
        public List<Site>? sites { get; set; }
    }

    public class Site
    {
        public string? id { get; set; }
        public string? name { get; set; }
    }
}
