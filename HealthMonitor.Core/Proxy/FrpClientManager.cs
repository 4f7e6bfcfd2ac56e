/*
 * Runs an external frp client that exposes this server's local port through a remote proxy domain.
 * StartFrpcProcess reloads the remote access config, takes the first server and looks for a client
 * file whose name and SHA256 hash pass the config's check for this assembly's version. It then
 * kills copies already running from that path, launches the client with FrpArgs and, if the
 * SignalR hub is connected, reports the https URL. StopFrpcProcess kills the client and can report
 * that access is off. ProcessFrpOTADownload fetches a matching client when none is valid. The
 * process, server, path, port and domain are static, so every instance shares one client and the
 * last URL.
 */
using HealthMonitor.AWS.Service.Data;
using HealthMonitor.Shared.Persistence;
using HealthMonitor.Shared.Utils;
using HealthMonitor.AWS.Service.Service;
using System.Diagnostics;
using HealthMonitor.Core.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace HealthMonitor.Core.Proxy;

public interface IFrpClientManager
{
    /// <summary>
    /// Raised with each line the client writes to stderr and with start-up failure messages; stderr
    /// lines come from the asynchronous stream reader, so handlers may run off the caller's thread.
    /// </summary>
    event EventHandler<string> OnError;
    Task StartFrpcProcess();
    bool CheckProcess();
    Task StopFrpcProcess(bool manualStop = false);
    string GetFrpcUrl();
    Task ToggleRemoteAccess(bool enable);
    Task<bool> ProcessFrpOTADownload();
}

public class FrpClientManager : IFrpClientManager
{
    private readonly ILogger<FrpClientManager> _logger;
    private readonly IStoreService _storeService;
    private readonly IConfiguration _configuration;
    private readonly IHMAgentService _hmAgentService;
    /// <summary>
    /// Set on every start from the first entry of the config's frpServers; it stays null when the
    /// config itself is null, which makes StartFrpcProcess stop before launching.
    /// </summary>
    private static FrpServer? _frpServer = null;
    /// <summary>
    /// Fixed server port, always passed as the -P argument.
    /// </summary>
    private static int _frpServerPort = 443;
    private static string? _frpExePath;
    /// <summary>
    /// Read from Server:Port; because the field is static, each new instance overwrites it for all
    /// of them.
    /// </summary>
    private static int _localPort;
    private static string? _customDomain;
    
    private static Process? _frpClientProcess;
    /// <summary>
    /// Placeholders in order: server address, server port, proxy name, custom domain, local port.
    /// For device id "a-b" and proxy domain "d", the proxy name is "ab" and the domain is "a-b.d".
    /// </summary>
    public const string FrpArgs = "-s {0} -P {1} http -n {2} -d {3} -l {4}";
    /// <summary>
    /// Assembly version string, used both to validate local client files and to choose which client
    /// to download.
    /// </summary>
    private static string? _hmaCoreVersion;
    
    public event EventHandler<string> OnError;

    public FrpClientManager(ILogger<FrpClientManager> logger,
        IStoreService storeService,
        IConfiguration configuration, IHMAgentService hMAgentService)
    {
        _logger = logger;
        _storeService = storeService;
        _configuration = configuration;
        _hmAgentService = hMAgentService;
        _localPort = _configuration.GetValue<int>("Server:Port");
        _hmaCoreVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString();
    }

    /// <summary>
    /// Refreshes _frpServer and _frpExePath from the store. Exceptions are only logged, so a
    /// failure before the assignments leaves the values from the previous run in place.
    /// </summary>
    private async Task ProcessRemoteAccessConfig()
    {
        try
        {
            var remoteAccessConfig = await _storeService.GetRemoteAccessConfig();
            _frpServer = remoteAccessConfig?.frpServers.FirstOrDefault();
            GetFrpExePath(remoteAccessConfig);

            if (string.IsNullOrEmpty(_frpExePath))
            {
                _logger.LogError("Remote access agent file not found or invalid SHA256 hash.");
            }
            _logger.LogInformation("Remote access agent file found: "+_frpExePath);
        }
        catch (Exception e)
        {
            _logger.LogError(e,"ProcessRemoteAccessConfig Exception :"+e.Message);
        }
    }

    public async Task StartFrpcProcess()
    {
        // The config is reloaded before the running check, so even a call that returns early still
        // refreshes the shared server and path.
        await ProcessRemoteAccessConfig();
        if (_frpClientProcess != null && !_frpClientProcess.HasExited)
        {
            _logger.LogWarning("FRPC process is already running.");
            return;
        }
            
        //先結束目錄下所有執行中frp process
        await ClearFrpcRunning(_frpExePath);
            
        // The connection config supplies the device id, which forms both the proxy name and the
        // subdomain.
        var hmaConnectionConfig = await _storeService.GetClientConnectionConfig();
        if (_frpServer == null)
        {
            _logger.LogError("Remote access server config not found.");
            OnError?.Invoke(this, "Remote access server config not found.");
            return;
        }
        // For device id "a-b" and proxy domain "d" this gives "a-b.d"; GetFrpcUrl and the hub
        // message both build their URL from it.
        _customDomain = hmaConnectionConfig.deviceId + "." + _frpServer.proxyDomain;
        var startInfo = new ProcessStartInfo
        {
            FileName = _frpExePath,
            Arguments = string.Format(FrpArgs, _frpServer.proxyServerAddress, _frpServerPort, hmaConnectionConfig.deviceId.Replace("-", ""), _customDomain, _localPort),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        _logger.LogInformation($"Starting {startInfo.FileName} process with arguments: {startInfo.Arguments}");
        try
        {
            // EnableRaisingEvents has to be set for the Exited handler to run at all.
            _frpClientProcess = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            // Handle Standard Output
            _frpClientProcess.OutputDataReceived += (sender, args) =>
            {
                if (args.Data != null)
                {
                    _logger.LogInformation($"FRPC Output: {args.Data}");
                }
            };

            // Handle Error Output
            _frpClientProcess.ErrorDataReceived += (sender, args) =>
            {
                if (args.Data != null)
                {
                    _logger.LogError($"FRPC Error: {args.Data}");
                    OnError?.Invoke(this, args.Data);
                }
            };

            // Handle process exit
            _frpClientProcess.Exited += (sender, args) =>
            {
                // The handler reads the exiting process from sender; a stop may already have
                // disposed it.
                try
                {
                    _logger.LogInformation($"FRPC process exited with code: {((Process)sender!).ExitCode}");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "FRPC process exited; exit code unavailable.");
                }
            };

            // Start must come before BeginOutputReadLine and BeginErrorReadLine, and those calls
            // rely on the redirect flags set in startInfo.
            _frpClientProcess.Start();
            // Begin reading the output and error streams asynchronously
            _frpClientProcess.BeginOutputReadLine();
            _frpClientProcess.BeginErrorReadLine();
            // The URL is sent to the hub only when it is connected at this moment; nothing in this
            // method sends it again later.
            var hubConnection = _hmAgentService.GetHubConnection();
            if (hubConnection != null && hubConnection.State == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected)
            {
                var request = new OnPremisesRemoteAccessRequest
                {
                    Enabled = true,
                    FrpUrl = "https://"+_customDomain
                };
                // If this call throws, the catch raises OnError even though the client process has
                // already started and keeps running.
                await hubConnection.InvokeAsync("remoteAccess", request);
            }
                
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while starting frpc process: " + ex.Message);
            OnError?.Invoke(this, ex.Message);
        }
    }
        
    public bool CheckProcess()
    {
        try
        {
            // True only while a started process has not exited; an exception from HasExited is
            // logged and reported as not running.
            return _frpClientProcess != null && !_frpClientProcess.HasExited;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CheckProcess Exception :"+ex.Message);
            return false;
        }
    }
    
    public async Task StopFrpcProcess(bool manualStop = false)
    {
        try
        {
            // Only a manual stop tells the hub that remote access is disabled; the message is sent
            // before the process is killed.
            if (manualStop)
            {
                var hubConnection = _hmAgentService.GetHubConnection();
                if (hubConnection != null && hubConnection.State == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected)
                {
                    var request = new OnPremisesRemoteAccessRequest
                    {
                        Enabled = false,
                        FrpUrl = ""
                    };
                    await hubConnection.InvokeAsync("remoteAccess", request);
                }
            }
            if (_frpClientProcess != null)
            {
                _frpClientProcess.Kill();
                _frpClientProcess.Dispose();
                // Clearing the field lets the next StartFrpcProcess create a new process instead
                // of returning early.
                _frpClientProcess = null;
                _logger.LogInformation("FRPC process stopped.");
            }
            else
            {
                _logger.LogWarning("FRPC process is not running.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while stopping frpc process: " + ex.Message);
        }
    }
    
    public string GetFrpcUrl()
    {
        // Built from the domain of the most recent start; before any start it is only the scheme
        // prefix.
        return "https://"+_customDomain;
    }
    
    private async Task ClearFrpcRunning(string frpcPath)
    {
        try
        {
            // Path.Combine returns frpcPath unchanged when it is already rooted, so an absolute
            // path from GetFrpExePath is compared as it is.
            var appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
            frpcPath = Path.Combine(appDir, frpcPath);
            // Candidates are found by file name without extension, and only those whose main
            // module path equals the resolved path are killed.
            var localFrpcProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_frpExePath));
            foreach (var process in localFrpcProcesses)
            {
                // An exception from any candidate's MainModule ends the whole scan through the
                // catch below.
                if (process.MainModule != null && frpcPath == process.MainModule.FileName)
                {
                    _logger.LogInformation($"ClearFrpcRunning: Killing process {process.Id} | {process.ProcessName} | {process.MainModule.FileName}");
                    process.Kill();
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e,"ClearFrpcRunning Exception :"+e.Message);
        }
    }

    public async Task ToggleRemoteAccess(bool enable)
    {
        try
        {
            // Only stores the flag; it neither starts nor stops the client, and the exception is
            // rethrown to the caller after logging.
            await _storeService.UpdateRemoteAccess(enable);
        }
        catch (Exception e)
        {
            _logger.LogError(e,"ToggleRemoteAccess Exception :"+e.Message);
            throw;
        }
    }

    private void GetFrpExePath(RemoteAccessConfig? remoteAccessConfig)
    {
        var targetFrpcPath = string.Empty;
        // A folder that has just been created has no files, so in that case the path stays empty.
        if (!Directory.Exists(Path.Combine(IAMAnywhere.RemoteAccessFolder)))
        {
            Directory.CreateDirectory(Path.Combine(IAMAnywhere.RemoteAccessFolder));
        }
        else
        {
            var files = Directory.GetFiles(IAMAnywhere.RemoteAccessFolder);
            foreach (var file in files)
            {
                var sha256 = FileHelper.GetFileSha256(file);
                // The first file that passes wins, so when several pass, the order from GetFiles
                // decides which one is used.
                if (remoteAccessConfig.ValidateFrpClient(Path.GetFileName(file), sha256, _hmaCoreVersion))
                {
                    targetFrpcPath = file;
                    break;
                }
            }
        }
        // An empty string means no valid client; callers test for it with IsNullOrEmpty.
        _frpExePath = targetFrpcPath;
    }

    /// <summary>
    /// Returns true when a valid client already exists or when the downloaded file's hash matches.
    /// It returns false on an HTTP error status, a hash mismatch or any exception.
    /// </summary>
    public async Task<bool> ProcessFrpOTADownload()
    {
        try
        {
            var remoteAccessConfig = await _storeService.GetRemoteAccessConfig();
            // Resolved before the local check, so a failure here returns false even when a valid
            // file is already present.
            var latestFrpFileInfo = remoteAccessConfig.GetFrpClient(_hmaCoreVersion);
            GetFrpExePath(remoteAccessConfig);
            if(string.IsNullOrEmpty(_frpExePath))
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.ParseAdd("MELTALIX/hma");
                // GetAsync reads the whole body by default, so the 60-second limit covers the full
                // download.
                client.Timeout = TimeSpan.FromSeconds(60);
                var response = await client.GetAsync(latestFrpFileInfo.downloadUrl);
                var filePath = Path.Combine(IAMAnywhere.RemoteAccessFolder, latestFrpFileInfo.fileName);
                if(response.IsSuccessStatusCode)
                {
                    // FileMode.Create overwrites any file of the same name left by an earlier
                    // attempt.
                    using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fileStream);
                    }
                    if (!OperatingSystem.IsWindows())
                    {
                        // Adds the owner-execute bit so the file can be launched as a process on
                        // Unix-like systems.
                        File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath) | UnixFileMode.UserExecute);
                    }
                    var frpSha256 = FileHelper.GetFileSha256(filePath);
                    // Case-insensitive, so upper-case and lower-case hex hashes both match.
                    if(latestFrpFileInfo.sha256.Equals(frpSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogInformation($"Download and verify {filePath} success.");
                        // _frpExePath is not set here; the next StartFrpcProcess finds the new
                        // file by scanning the folder again.
                        return true;
                    }
                    else
                    {
                        _logger.LogError($"Download {filePath} failed. SHA256 hash mismatch.");
                        return false;
                    }
                }
                else
                {
                    _logger.LogError($"Download {filePath} failed. Status code: {response.StatusCode}");
                    return false;
                }
            }
            else
            {
                _logger.LogInformation("Remote access agent file found: "+_frpExePath);
                return true;
            }
           
        }
        catch (Exception e)
        {
            _logger.LogError(e,"ProcessFrpOTADownload Exception :"+e.Message);
            return false;
        }
    }

}
