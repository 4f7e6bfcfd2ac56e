/*
 * Static paths, file names and an argument template for running the IAM Roles Anywhere signing
 * helper in each server environment. The cert directory and remote access folder are fixed once,
 * from the application's base directory.
 */
namespace HealthMonitor.AWS.Service.Data
{
    public class IAMAnywhere
    {
        public static string AWSSigningHelperCertDirectory = Path.Combine(AppContext.BaseDirectory, "Cert");
        public static string AWSSigningHelperFileName = "aws_signing_helper";
        /// <summary>
        /// Format order: {0} certificate path, {1} private key path, {2} trust anchor ARN, {3}
        /// profile ARN, {4} role ARN. Only the two paths are quoted, so paths containing spaces
        /// stay single arguments.
        /// </summary>
        public static string AWSSigningHelperArgs = "credential-process --certificate \"{0}\" --private-key \"{1}\" --trust-anchor-arn {2} --profile-arn {3} --role-arn {4} ";

        public static string DevFolder = "dev";
        public static string ClientCertDevPem = "clientcert.dev.pem";
        public static string ClientPrivateKeyDevPem = "clientprivatekey.dev.pem";

        public static string DevRoleAnywhere = "VSS_RoleAnywhereRole.dev.json";

        /// <summary>
        /// Prod file names differ in letter case from the dev and stage ones. This matters on
        /// case-sensitive file systems.
        /// </summary>
        public static string ProdFolder = "prod";
        public static string ClientCertProdPem = "clientCert.prod.pem";
        public static string ClientPrivateKeyProdPem = "clientPrivatekey.prod.pem";
        public static string ProdRoleAnywhere = "VSS_RoleAnywhereRole.prod.json";

        public static string StagingFolder = "stage";
        public static string ClientCertStagingPem = "clientcert.stage.pem";
        public static string ClientPrivateKeyStagingPem = "clientprivatekey.stage.pem";
        public static string StagingRoleAnywhere = "VSS_RoleAnywhereRole.stage.json";

        public static string RemoteAccessFolder = Path.Combine(AppContext.BaseDirectory,  "RemoteAccessService");
    }
}
