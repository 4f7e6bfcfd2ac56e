/*
 * Plain data holder with one settable integer id and no logic.
 */
namespace HealthMonitor.Shared.Persistence.Http;

public class CompanyInfo
{
    public int id { get; set; }
}
