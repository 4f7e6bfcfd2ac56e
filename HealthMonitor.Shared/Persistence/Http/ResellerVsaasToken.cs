/*
 * Holds a token string and a long expiresIn, without behavior.
 */
namespace HealthMonitor.Shared.Persistence.Http;

public class ResellerVsaasToken
{
    public string token { get; set; }
    
    public long expiresIn { get; set; }
}
