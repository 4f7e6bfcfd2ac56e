/*
 * Reads per-environment settings from AWS Systems Manager Parameter Store and keeps a local JSON
 * record of the agent's connection settings. The constructor first fixes the service type, the
 * local folder, the environment and the region in static fields that every other method reads.
 * Parameter reads get short-lived credentials by running an external signing helper with a client
 * certificate, and cache them in a static session until they expire. The remote-access and
 * endpoint lookups are built on the parameter reads. The connection-config methods load, change
 * and rewrite one agentConfig.json file, where entries are keyed by environment and service type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.IO;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Amazon;
using HealthMonitor.AWS.Service.Data;

namespace HealthMonitor.AWS.Service.Service
{
    /// <summary>
    /// Implements IStoreService. Most configuration lives in static fields, so every instance
    /// shares one environment, region, folder and credential session, and constructing a new
    /// instance overwrites them for all instances.
    /// </summary>
    public class StoreService : IStoreService
    {
        private readonly ILogger<StoreService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Cached temporary credentials, shared by all instances. GetParameterAsync checks this
        /// before each call, and UpdateTemporaryCredentials replaces the whole object.
        /// </summary>
        public static AWSSession session = new AWSSession();
        /// <summary>
        /// Stays null until InitSetting succeeds. After that it is only "dev", "stage" or "prod".
        /// </summary>
        private static string ServerEnvironment;
        /// <summary>
        /// Service type used with ServerEnvironment as the key of local connection entries.
        /// InitSetting changes it to "DEVICEMANAGER" for the device-manager host.
        /// </summary>
        private static string application = "VSS";
        /// <summary>
        /// Folder holding this service type's agentConfig.json. InitSetting moves it into a
        /// subfolder of the profile path.
        /// </summary>
        private static string FolderPath = LocalSetting.ProfilePath;
        private static RegionEndpoint regionEndpoint = RegionEndpoint.APNortheast1;

        /// <summary>
        /// InitSetting must run here, before any other method, because they all depend on the
        /// static environment, region and folder it sets.
        /// </summary>
        public StoreService(ILogger<StoreService> logger, IConfiguration configuration)
        {
            _configuration = configuration;
            _logger = logger;
            InitSetting();
        }

        /// <summary>
        /// Any exception is logged and swallowed, so a failure part-way through leaves the statics
        /// at whatever they held before, including a null ServerEnvironment.
        /// </summary>
        private void InitSetting()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetEntryAssembly();
                // The service type is chosen by the entry assembly's name, not by configuration.
                // Any name containing "DMServer" selects the device-manager settings and its own
                // subfolder.
                if (assembly.GetName().Name.Contains("DMServer"))
                {
                    application = "DEVICEMANAGER";
                    FolderPath = Path.Combine(LocalSetting.ProfilePath, "Device Manager");
                }
                else
                {
                    FolderPath = Path.Combine(LocalSetting.ProfilePath, "VSS");
                }
                var TempEnv = _configuration.GetSection("Server:Environment").Value;
                // Check if Environment is empty, or it is not dev or stage or prod
                if (string.IsNullOrEmpty(TempEnv) || (TempEnv != "dev" && TempEnv != "stage" && TempEnv != "prod"))
                {
                    // LOCAL_BUILD must parse as a boolean and be true to pick "dev". A missing or
                    // unparsable value, or false, selects "prod".
                    if (bool.TryParse(Environment.GetEnvironmentVariable("LOCAL_BUILD"), out var isLocalBuild) && isLocalBuild)
                    {
                        ServerEnvironment = "dev";
                    }
                    else
                    {
                        ServerEnvironment = "prod";
                    }
                }
                else
                {
                    ServerEnvironment = TempEnv;
                }

                // Region follows the environment: dev uses Asia Pacific (Tokyo), while stage and
                // prod both use US West (Oregon). The Tokyo value set in the field initializer is
                // only the starting value.
                if (ServerEnvironment == "dev")
                {
                    regionEndpoint = RegionEndpoint.APNortheast1;
                }
                else if (ServerEnvironment == "stage")
                {
                    regionEndpoint = RegionEndpoint.USWest2;
                }
                else if (ServerEnvironment == "prod")
                {
                    regionEndpoint = RegionEndpoint.USWest2;
                }
                _logger.LogInformation("[StoreService] InitSetting {ServiceType} | {Environment} | {RegionEndpoint}", application, ServerEnvironment, regionEndpoint);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[StoreService] Error InitSetting");
            }
        }

        public string GetCurrentServiceType()
        {
            return application;
        }

        /// <summary>
        /// Returns the parameter's decrypted value and rethrows after logging, so callers see
        /// Parameter Store and credential errors directly.
        /// </summary>
        public async Task<string> GetParameterAsync(string parameterName)
        {
            try
            {
                var request = new GetParameterRequest
                {
                    Name = parameterName,
                    WithDecryption = true
                };
                // Credentials are refreshed lazily: only when no session token has been loaded
                // yet, or when the cached expiry time is already past in UTC.
                if (string.IsNullOrEmpty(session.SessionToken) || session.Expiration < DateTime.UtcNow)
                {
                    await UpdateTemporaryCredentials();
                }
                // A new client is built on every call from the current static session, so
                // credentials refreshed by another call are picked up without any extra step.
                var sessionAWSCredentials = new Amazon.Runtime.SessionAWSCredentials(session.AccessKeyId,
                           session.SecretAccessKey,
                           session.SessionToken);
                var client = new AmazonSimpleSystemsManagementClient(sessionAWSCredentials, regionEndpoint);
                var response = await client.GetParameterAsync(request);
                return response.Parameter.Value;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving parameter from Parameter Store");
                throw;
            }
        }

        /// <summary>
        /// Local overrides take priority over Parameter Store, and a local value is returned
        /// exactly as written, without the scheme check below.
        /// </summary>
        public async Task<string> GetHMCEndPoint()
        {
            try
            {
                if(TryCheckLocalServerConfig(out string _hmcEndPoint))
                {
                    return _hmcEndPoint;
                }
                var hmcEndPoint = await GetParameterAsync("/vpp/vss/parameter");
                if (!hmcEndPoint.Contains("://"))
                {
                    return $"https://{hmcEndPoint}";
                }
                return hmcEndPoint;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetHMCEndPoint");
                throw;
            }
        }

        /// <summary>
        /// Returns null when the stored parameter is empty or deserializes to null. Parameter Store
        /// failures and malformed JSON are logged and rethrown.
        /// </summary>
        public async Task<RemoteAccessConfig?> GetRemoteAccessConfig()
        {
            try
            {
                var parameterVal = await GetParameterAsync("/vpp/hma/remoteAccess/config");
                if (!string.IsNullOrEmpty(parameterVal))
                {
                    // System.Text.Json matches property names case-sensitively by default, so the
                    // stored JSON keys must match the RemoteAccessConfig member names exactly.
                    var remoteAccessConfig = JsonSerializer.Deserialize<RemoteAccessConfig>(parameterVal);
                    if (remoteAccessConfig != null)
                    {
                        return remoteAccessConfig;
                    }
                    else
                    {
                        _logger.LogError("Error deserializing RemoteAccessConfig");
                        return null;
                    }
                }
                else
                {
                    _logger.LogError("RemoteAccessConfig is null or empty");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving RemoteAccessConfig from Parameter Store");
                throw;
            }
        }

        /// <summary>
        /// Returns null when no config or no clients exist, and also when neither lookup below
        /// finds a match.
        /// </summary>
        public async Task<FrpClient> GetOTAFrpClientFileInfo(string hmaCoreVersion)
        {
            try
            {
                var frpClients = (await GetRemoteAccessConfig())?.frpClients;
                if (frpClients == null || frpClients.Count == 0)
                {
                    _logger.LogError("RemoteAccessConfig is null or empty");
                    return null;
                }

                // An exact version match wins. Otherwise the first entry with a null version acts
                // as the catch-all. For example, with entries for "1.0" and null, a request for
                // "2.0" gets the null entry.
                var selFrpClient = frpClients.FirstOrDefault(x => x.hmaCoreVersion == hmaCoreVersion);
                selFrpClient ??= frpClients.FirstOrDefault(x => x.hmaCoreVersion == null);
                return selFrpClient;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving OTA FrpClient file info from Parameter Store");
                throw;
            }
        }

        /// <summary>
        /// Only the first listed server is ever used. Any later entries in the list are ignored.
        /// </summary>
        public async Task<FrpServer?> GetRemoteAccessFrpServer()
        {
            try
            {
                var frpServers = (await GetRemoteAccessConfig())?.frpServers;
                if (frpServers == null || frpServers.Count == 0)
                {
                    _logger.LogError("RemoteAccessConfig is null or empty");
                    return null;
                }

                return frpServers.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving RemoteAccessFrpServer from Parameter Store");
                throw;
            }
        }

        /// <summary>
        /// Runs the signing helper to exchange the environment's client certificate and key for
        /// temporary credentials, and stores them in the shared static session. Every failure is
        /// logged and rethrown.
        /// </summary>
        public async Task UpdateTemporaryCredentials()
        {
            try
            {
                var awsFolder = "";
                var awsPem = "";
                var awsPKPem = "";
                // Each environment has its own folder under the helper directory, holding its
                // certificate, private key and role-settings JSON file.
                var awsRoleAnywhere = new RoleAnywhereRole();
                if (ServerEnvironment == "dev")
                {
                    awsFolder = IAMAnywhere.DevFolder;
                    awsPem = IAMAnywhere.ClientCertDevPem;
                    awsPKPem = IAMAnywhere.ClientPrivateKeyDevPem;

                    awsRoleAnywhere = await GetIAMAnyWhereSetting(Path.Combine(IAMAnywhere.AWSSigningHelperCertDirectory, awsFolder, IAMAnywhere.DevRoleAnywhere));
                }
                else if (ServerEnvironment == "stage")
                {
                    awsFolder = IAMAnywhere.StagingFolder;
                    awsPem = IAMAnywhere.ClientCertStagingPem;
                    awsPKPem = IAMAnywhere.ClientPrivateKeyStagingPem;

                    awsRoleAnywhere = await GetIAMAnyWhereSetting(Path.Combine(IAMAnywhere.AWSSigningHelperCertDirectory, awsFolder, IAMAnywhere.StagingRoleAnywhere));
                }
                else if (ServerEnvironment == "prod")
                {
                    awsFolder = IAMAnywhere.ProdFolder;
                    awsPem = IAMAnywhere.ClientCertProdPem;
                    awsPKPem = IAMAnywhere.ClientPrivateKeyProdPem;

                    awsRoleAnywhere = await GetIAMAnyWhereSetting(Path.Combine(IAMAnywhere.AWSSigningHelperCertDirectory, awsFolder, IAMAnywhere.ProdRoleAnywhere));
                }

                string certPath = Path.Combine(IAMAnywhere.AWSSigningHelperCertDirectory, awsFolder, awsPem);
                string privateKeyPath = Path.Combine(IAMAnywhere.AWSSigningHelperCertDirectory, awsFolder, awsPKPem);
                // The helper argument template is filled in this order: certificate path,
                // private-key path, trust anchor ARN, profile ARN, role ARN.
                string arguments = string.Format(IAMAnywhere.AWSSigningHelperArgs, certPath, privateKeyPath, 
                                                    awsRoleAnywhere.trustAnchorArn, awsRoleAnywhere.profileArn, awsRoleAnywhere.roleArn);
                var startInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(IAMAnywhere.AWSSigningHelperCertDirectory, IAMAnywhere.AWSSigningHelperFileName),
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                var output = new StringBuilder();
                var errorOutput = new StringBuilder();

                using (var process = Process.Start(startInfo))
                {
                    string line;
                    using (var reader = process.StandardOutput)
                    {
                        // Standard output is read to its end before standard error is read, and
                        // WaitForExit is called only after both streams are closed.
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            output.AppendLine(line);
                        }
                    }

                    using (var reader = process.StandardError)
                    {
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            errorOutput.AppendLine(line);
                        }
                    }

                    process.WaitForExit();
                }

                // Any text at all on standard error counts as failure, even if standard output
                // also returned credentials.
                if (errorOutput.Length > 0)
                {
                    _logger.LogError($"Error output from aws_signing_helper: {errorOutput}");
                    throw new InvalidOperationException($"Error output from aws_signing_helper: {errorOutput}");
                }

                if (output.Length == 0)
                {
                    _logger.LogError("No output from aws_signing_helper");
                    throw new InvalidOperationException("No output from aws_signing_helper");
                }

                _logger.LogInformation("Temporary credentials updated successfully");
                // The helper's standard output must be JSON that maps onto AWSSession. Replacing
                // the static reference updates the session for every instance at once.
                session = JsonSerializer.Deserialize<AWSSession>(output.ToString());
                _logger.LogInformation("Temporary credentials updated successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating temporary credentials");
                throw;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the file cannot be read or parsed, leaving the
        /// caller to handle a missing role.
        /// </summary>
        private async Task<RoleAnywhereRole> GetIAMAnyWhereSetting(string filePath)
        {
            try
            {
                var jsonString = await File.ReadAllTextAsync(filePath);
                var roleAnywhere = JsonSerializer.Deserialize<RoleAnywhereRole>(jsonString);
                return roleAnywhere;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting IAMAnywhere setting");
                return null;
            }
        }

        /// <summary>
        /// Returns true with a value only from the SERVER environment variable or a valid
        /// serverConfig.json. Every other case, including exceptions, returns false with an empty
        /// string so the caller falls back to Parameter Store.
        /// </summary>
        private bool TryCheckLocalServerConfig(out string _hmcEndPoint)
        {
            _hmcEndPoint = string.Empty;
            try
            {
                var serverEnvVal = Environment.GetEnvironmentVariable("SERVER");
                if (!string.IsNullOrEmpty(serverEnvVal))
                {
                    _hmcEndPoint = serverEnvVal;
                    return true;
                }

                // This file is read from the profile root, not from the per-service FolderPath
                // used for agentConfig.json.
                var HmaServerConfFilePath = Path.Combine(LocalSetting.ProfilePath, "serverConfig.json");

                if (File.Exists(HmaServerConfFilePath))
                {
                    var serverConfig = JsonSerializer.Deserialize<HMCServerConfig>(File.ReadAllText(HmaServerConfFilePath));
                    // A file that exists but has no serverUrl is logged and treated as absent.
                    if (serverConfig == null || string.IsNullOrEmpty(serverConfig.serverUrl))
                    {
                        _logger.LogError("Invalid server config file: " + HmaServerConfFilePath);
                        return false;
                    }
                    _hmcEndPoint = serverConfig.serverUrl;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking local server config");
                return false;
            }
        }

        /// <summary>
        /// Upserts the entry for the current environment and service type, then rewrites the whole
        /// file. Entries for other environments or service types are kept as they were.
        /// </summary>
        public async Task SaveClientConnectionConfig(string deviceId, string machineUUID)
        {
            try
            {
                var hmaConnectionConfigGroup = await LoadLocalHMAConnectionConfigGroup();
                if (hmaConnectionConfigGroup == null)
                {
                    hmaConnectionConfigGroup = new HMAAgentConfigGroup();
                    hmaConnectionConfigGroup.agentConnectionConfigs = new List<HMAConnectionConfig>();
                }
                // Only the first entry matching environment and service type is updated. An
                // existing entry keeps its enableRemoteAccess value, while a new one starts with
                // that type's default.
                var HMAConnectionConfig = hmaConnectionConfigGroup.agentConnectionConfigs.FirstOrDefault(x => x.env == ServerEnvironment && x.serviceType == application);
                if (HMAConnectionConfig == null)
                {
                    hmaConnectionConfigGroup.agentConnectionConfigs.Add(new HMAConnectionConfig()
                    {
                        deviceId = deviceId,
                        machineUUID = machineUUID,
                        env = ServerEnvironment,
                        serviceType = application
                    });
                }
                else
                {
                    HMAConnectionConfig.deviceId = deviceId;
                    HMAConnectionConfig.machineUUID = machineUUID;
                }

                await UpdateLocalHMAConnectionConfig(hmaConnectionConfigGroup);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving parameter to Parameter Store");
                throw;
            }
        }

        /// <summary>
        /// Never returns null for a missing entry; it returns an unsaved default instead. It
        /// returns null only when an exception occurs.
        /// </summary>
        public async Task<HMAConnectionConfig> GetClientConnectionConfig()
        {
            try
            {
                var hmaConnectionConfigGroup = await LoadLocalHMAConnectionConfigGroup();
                var conConfig = hmaConnectionConfigGroup?.agentConnectionConfigs?.FirstOrDefault(x => x.env == ServerEnvironment && x.serviceType == application);
                if (conConfig == null)
                {
                    return GetDefaultConnectionConfig();
                }
                // Repeats the lookup above on the same loaded group, so it yields the same entry
                // as conConfig.
                return hmaConnectionConfigGroup?.agentConnectionConfigs?.FirstOrDefault(x => x.env == ServerEnvironment && x.serviceType == application);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving parameter from Parameter Store");
                return null;
            }
        }

        /// <summary>
        /// Built fresh on each call and not written to disk, so remote access stays off until
        /// something saves an entry.
        /// </summary>
        private HMAConnectionConfig GetDefaultConnectionConfig()
        {
            return new HMAConnectionConfig()
            {
                deviceId = "",
                machineUUID = "",
                env = ServerEnvironment,
                serviceType = application,
                enableRemoteAccess = false
            };
        }

        /// <summary>
        /// Replaces the whole file with the serialized group, creating the folder and an empty file
        /// first when they are missing.
        /// </summary>
        private async Task UpdateLocalHMAConnectionConfig(HMAAgentConfigGroup hMAAgentConfigGroup)
        {
            try
            {
                var appConConfigFilePath = Path.Combine(FolderPath, "agentConfig.json");
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }
                if (!File.Exists(appConConfigFilePath))
                {
                    File.Create(appConConfigFilePath).Close();
                }

                var jsonString = JsonSerializer.Serialize(hMAAgentConfigGroup);
                await File.WriteAllTextAsync(appConConfigFilePath, jsonString);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating local HMA connection config");
                throw;
            }
        }

        /// <summary>
        /// Removes every entry for the current environment and service type. The file is rewritten
        /// only when a group with a list could be loaded.
        /// </summary>
        public async Task ClearClientConnectionConfig()
        {
            try
            {
                var hmaConnectionConfigGroup = await LoadLocalHMAConnectionConfigGroup();
                if (hmaConnectionConfigGroup?.agentConnectionConfigs != null)
                {
                    hmaConnectionConfigGroup.agentConnectionConfigs.RemoveAll(x => x.env == ServerEnvironment && x.serviceType == application);
                    await UpdateLocalHMAConnectionConfig(hmaConnectionConfigGroup);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing parameter from Parameter Store");
                throw;
            }
        }

        /// <summary>
        /// Returns null when neither file exists or on any error. Because callers treat null as an
        /// empty group, a per-service file that fails to parse is replaced by the next save.
        /// </summary>
        private async Task<HMAAgentConfigGroup> LoadLocalHMAConnectionConfigGroup()
        {
            try
            {
                var appConConfigFilePath = Path.Combine(FolderPath, "agentConfig.json");
                // Seeds the per-service file from a shared agentConfig.json in the profile root.
                // The raw text is copied only when it parses to a non-null group.
                if (!File.Exists(appConConfigFilePath))
                {
                    // If the connection config file is not found, try to load the default one
                    var defaultConConfigFilePath = Path.Combine(LocalSetting.ProfilePath, "agentConfig.json");
                    if (File.Exists(defaultConConfigFilePath))
                    {
                        // copy default file to user's Program Directory
                        var jsonString = await File.ReadAllTextAsync(defaultConConfigFilePath);
                        HMAAgentConfigGroup? defaultConConfigGroup = null;
                        try
                        {
                            defaultConConfigGroup= JsonSerializer.Deserialize<HMAAgentConfigGroup>(jsonString);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error deserializing default HMA connection config");
                        }
                        if (defaultConConfigGroup != null)
                        {
                            if(!Directory.Exists(FolderPath))
                            {
                                Directory.CreateDirectory(FolderPath);
                            }
                            await File.WriteAllTextAsync(appConConfigFilePath, jsonString);
                            return defaultConConfigGroup;
                        }
                        _logger.LogInformation("HMA connection config file not found: " + defaultConConfigFilePath);
                        return null;
                    }
                    return null;
                }
                else
                {
                    var jsonString = await File.ReadAllTextAsync(appConConfigFilePath);
                    var hmaConnectionConfigGroup = JsonSerializer.Deserialize<HMAAgentConfigGroup>(jsonString);
                    return hmaConnectionConfigGroup;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting local HMA connection config");
                return null;
            }
        }

        /// <summary>
        /// Upserts from a caller-supplied object and rewrites the file.
        /// </summary>
        public async Task UpdateClientConnectionConfig(HMAConnectionConfig connectionConfig)
        {
            try
            {
                var hmaConnectionConfigGroup = await LoadLocalHMAConnectionConfigGroup();
                if (hmaConnectionConfigGroup == null)
                {
                    hmaConnectionConfigGroup = new HMAAgentConfigGroup();
                    hmaConnectionConfigGroup.agentConnectionConfigs = new List<HMAConnectionConfig>();
                }
                var HMAConnectionConfig = hmaConnectionConfigGroup.agentConnectionConfigs.FirstOrDefault(x => x.env == ServerEnvironment && x.serviceType == application);
                if (HMAConnectionConfig == null)
                {
                    // The caller's object is added unchanged, so its own env and serviceType
                    // values decide whether later lookups by the current environment and service
                    // type can find it.
                    hmaConnectionConfigGroup.agentConnectionConfigs.Add(connectionConfig);
                }
                else
                {
                    // Only these three fields are copied onto an existing entry, so env and
                    // serviceType on the passed object are ignored here.
                    HMAConnectionConfig.deviceId = connectionConfig.deviceId;
                    HMAConnectionConfig.machineUUID = connectionConfig.machineUUID;
                    HMAConnectionConfig.enableRemoteAccess = connectionConfig.enableRemoteAccess;
                }

                await UpdateLocalHMAConnectionConfig(hmaConnectionConfigGroup);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error UpdateClientConnectionConfig");
                throw;
            }
        }

        /// <summary>
        /// Changes only the remote-access flag. If no entry exists yet, it creates one that has the
        /// flag but no device ID or machine UUID.
        /// </summary>
        public async Task UpdateRemoteAccess(bool enableRemoteAccess)
        {
            try
            {
                var hmaConnectionConfigGroup = await LoadLocalHMAConnectionConfigGroup();
                if (hmaConnectionConfigGroup == null)
                {
                    hmaConnectionConfigGroup = new HMAAgentConfigGroup();
                    hmaConnectionConfigGroup.agentConnectionConfigs = new List<HMAConnectionConfig>();
                }
                var HMAConnectionConfig = hmaConnectionConfigGroup.agentConnectionConfigs.FirstOrDefault(x => x.env == ServerEnvironment && x.serviceType == application);
                if (HMAConnectionConfig == null)
                {
                    hmaConnectionConfigGroup.agentConnectionConfigs.Add(new HMAConnectionConfig()
                    {
                        env = ServerEnvironment,
                        serviceType = application,
                        enableRemoteAccess = enableRemoteAccess
                    });
                }
                else
                {
                    HMAConnectionConfig.enableRemoteAccess = enableRemoteAccess;
                }

                await UpdateLocalHMAConnectionConfig(hmaConnectionConfigGroup);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error UpdateRemoteAccess");
                throw;
            }
        }

        /// <summary>
        /// Picks the firmware host for the environment, using the dev host when ServerEnvironment
        /// is null or unrecognised, and resolves the manifest path against it.
        /// </summary>
        public Uri GetSupportModelListUri()
        {            
            try
            {
                Uri baseUri = new Uri("https://firmware.dev.cloud.example");
                if (ServerEnvironment == "dev")
                {
                    baseUri = new Uri("https://firmware.dev.cloud.example");
                }
                else if (ServerEnvironment == "stage")
                {
                    baseUri = new Uri("https://firmware.stage.cloud.example");
                }
                else if (ServerEnvironment == "prod")
                {
                    baseUri = new Uri("https://firmware.cloud.example");
                }

                // A relative path starting with a slash replaces any path on the base URI, so only
                // the base's scheme and host are kept.
                var uri = new Uri(baseUri, $"/public/camera/firmware-manifest.json");
                return uri;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetSupportModelListUrl");
                throw;
            }
        }
        /// <summary>
        /// Uses the same host selection as GetSupportModelListUri, but returns a folder URI.
        /// </summary>
        public Uri GetVortexListUri()
        {
            try
            {
                Uri baseUri = new Uri("https://firmware.dev.cloud.example");
                if (ServerEnvironment == "dev")
                {
                    baseUri = new Uri("https://firmware.dev.cloud.example");
                }
                else if (ServerEnvironment == "stage")
                {
                    baseUri = new Uri("https://firmware.stage.cloud.example");
                }
                else if (ServerEnvironment == "prod")
                {
                    baseUri = new Uri("https://firmware.cloud.example");
                }

                // The trailing slash makes later relative URIs resolved against this value append
                // to the folder instead of replacing its last segment.
                var uri = new Uri(baseUri, $"/public/camera/");
                return uri;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetSupportModelListUrl");
                throw;
            }
        }
    }
}
