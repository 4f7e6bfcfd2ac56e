/*
 * Holds one set of temporary AWS credentials in the shape of the JSON printed by an AWS credential
 * process.
 */
namespace HealthMonitor.AWS.Service.Data
{
    public class AWSSession
    {
        public int Version { get; set; }
        public string AccessKeyId { get; set; }
        public string SecretAccessKey { get; set; }
        public string SessionToken { get; set; }
        public DateTime Expiration { get; set; }
    }
}
