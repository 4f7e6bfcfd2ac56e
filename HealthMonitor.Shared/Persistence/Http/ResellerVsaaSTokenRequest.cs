/*
 * Data holder carrying one settable integer companyId and nothing else.
 */
namespace HealthMonitor.Shared.Persistence.Http;

public class ResellerVsaasTokenRequest
{
    public int companyId { get; set; }
}
