/*
 * Contract for a store that reads parameters and keeps the client connection config. It also
 * refreshes temporary credentials, switches remote access on or off, gives FRP settings and
 * returns firmware list URIs. Three members are synchronous, and the rest return Task.
 */
using HealthMonitor.AWS.Service.Data;

namespace HealthMonitor.AWS.Service.Service
{
    public interface IStoreService
    {
        Task<string> GetParameterAsync(string parameterName);
        Task<string> GetHMCEndPoint();
        Task SaveClientConnectionConfig(string deviceId, string machineUUID);

        Task UpdateClientConnectionConfig(HMAConnectionConfig connectionConfig);

        Task ClearClientConnectionConfig();

        Task<HMAConnectionConfig> GetClientConnectionConfig();

        Task UpdateTemporaryCredentials();

        string GetCurrentServiceType();

        Task UpdateRemoteAccess(bool enableRemoteAccess);
        Uri GetSupportModelListUri();
        Uri GetVortexListUri();
       
        Task<FrpServer> GetRemoteAccessFrpServer();

        Task<RemoteAccessConfig> GetRemoteAccessConfig();

        /// <summary>
        /// Returns the same FrpClient type that RemoteAccessConfig.GetFrpClient selects by version.
        /// </summary>
        Task<FrpClient> GetOTAFrpClientFileInfo(string hmaCoreVersion);
    }
}
