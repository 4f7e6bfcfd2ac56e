/*
 * Remote access settings: FRP server addresses and downloadable FRP client builds, each tied to a
 * core version. A client is picked by version, with a version-less entry as fallback. A downloaded
 * file is accepted only if its name and SHA-256 hash match a listed client.
 */
namespace HealthMonitor.AWS.Service.Data
{
    public class FrpServer
    {
        public string proxyServerAddress { get; set; }
        public string proxyDomain { get; set; }
    }
    public class FrpClient
    {
        public string host { get; set; }
        public string path { get; set; }
        public string hmaCoreVersion { get; set; }
        public string sha256 { get; set; }
        public Uri downloadUrl
        {
            get 
            {
                if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(path))
                {
                    return null;
                }
                return new Uri(new Uri(host), path);
            }
        }

        /// <summary>
        /// Text after the last '/', e.g. "tools/frpc.zip" gives "frpc.zip". A path ending in '/'
        /// gives "".
        /// </summary>
        public string fileName { 
            get 
            {
                if (string.IsNullOrEmpty(path))
                {
                    return "";
                }
                return path.Split('/').Last();
            }
        }
    }

    public class RemoteAccessConfig
    {
        public List<FrpServer> frpServers { get; set; }
        public List<FrpClient> frpClients { get; set; }
        /// <summary>
        /// An exact version match wins. Otherwise the first entry with a null version is used, and
        /// null is returned if neither exists.
        /// </summary>
        public FrpClient GetFrpClient(string hmaCoreVersion)
        {
            if (frpClients == null || frpClients.Count == 0)
            {
                return null;
            }
            return frpClients.FirstOrDefault(x => x.hmaCoreVersion == hmaCoreVersion) ?? frpClients.FirstOrDefault(x => x.hmaCoreVersion == null);
        }
        /// <summary>
        /// True when any client has the same fileName and a non-empty hash that equals sha256,
        /// ignoring letter case.
        /// </summary>
        public bool ValidateFrpClient(string fileName, string sha256, string hmaCoreVersion) 
        {
            if (frpClients == null || frpClients.Count == 0)
            {
                return false;
            }
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(sha256))
            {
                return false;
            }
            return frpClients.Any(x => x.fileName == fileName
                && !string.IsNullOrEmpty(x.sha256)
                && string.Equals(x.sha256, sha256, StringComparison.OrdinalIgnoreCase));
        }
    }

}
