using System.Collections.Concurrent;
using System.Runtime.Versioning;
using HealthMonitor.AWS.Service.Data;
using HealthMonitor.Core.Helper;
using HealthMonitor.Shared.Persistence.Http;
using HealthMonitor.Shared.Utils;
using Microsoft.Extensions.Logging;
using HealthMonitor.AWS.Service.Service;

namespace HealthMonitor.Core.Services
{
    /// <summary>
    /// Provides services for handling firmware downloads and retrieving vortex firmware information.
    /// </summary>
    public class FirmwareService : IFirmwareService
    {
        /// <summary>
        /// Represents a thread-safe dictionary that maps SHA256 values to firmware being downloaded.
        /// </summary>
        private static readonly ConcurrentDictionary<string, VortexFirmware> shaAndDownloadingFilePath = new();

        private static readonly ConcurrentDictionary<string, VortexFirmware> shaAndDownloadedFilePath = new();

        private static readonly ConcurrentDictionary<string, VortexFirmware> shaAndErrorFilePath = new();

        /// <summary>
        /// Represents a logger for the FirmwareService class.
        /// </summary>
        private readonly ILogger<FirmwareService> _logger;

        private readonly IStoreService _storeService;

        private readonly IHMCService _hmcService;

        /// <summary>
        /// This class represents a service that handles firmware-related operations.
        /// </summary>
        public FirmwareService(ILogger<FirmwareService> logger, IStoreService storeService, IHMCService hmcService)
        {
            _logger = logger;
            _storeService = storeService;
            _hmcService = hmcService;
        }

        /// <inheritdoc />
        public async Task DownloadVortexFirmware(VortexFirmware vortexFirmware)
        {
            try
            {
                await StartDownload(vortexFirmware);
            }
            catch (Exception ex)
            {
                RecordDownloadError(vortexFirmware, ex);
                _logger.LogError(ex, "Error in DownloadVortexFirmware");
            }
        }

        /// <summary>
        /// Asynchronously starts the firmware download process.
        /// </summary>
        /// <param name="vortexFirmware">The vortex firmware to download.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private async Task StartDownload(VortexFirmware vortexFirmware)
        {
            try
            {
                // If previously errored, remove it so we can retry or surface progress
                if (shaAndErrorFilePath.TryRemove(vortexFirmware.Sha256, out _))
                {
                    vortexFirmware.error = null;
                }

                var downloadLink = await GetDownloadLink(vortexFirmware); // Get the download link

                var fileName = GetRandomFileName(vortexFirmware); // Get a random file name

                var filePath = Path.Combine(LocalSetting.PublicFolder, fileName); // Combine the public folder path with the file name

                // A HEAD request only reads the size. When the server sends no Content-Length the
                // size counts as 0, so the space check below always passes.
                var requiredSpace = await GetFileSize(downloadLink.ToString()); // Get the required space for the firmware file

                var availableSpace = FileHelper.GetCurrentFreeDiskSpace(); // Get the available disk space

                // The check runs before the firmware enters the downloading dictionary, so a
                // rejected request never shows as Downloading.
                if (availableSpace < requiredSpace)
                {
                    vortexFirmware.error = new Error
                    {
                        code = ErrorCodeType.INSUFFICIENT_SPACE,
                        detail = $"Not enough disk space. Required: {requiredSpace}, Available: {availableSpace}",
                        timestamp = DateTime.UtcNow
                    };
                    throw new InsufficientSpaceException($"Not enough disk space. Required: {requiredSpace}, Available: {availableSpace}");
                }

                // Set the time the file was downloaded
                vortexFirmware.DownloadedAt = DateTime.UtcNow;

                // Status, local path and dictionary entry are all set before the background task
                // starts, so GetVortexFirmwares already reports Downloading while the transfer
                // runs.
                vortexFirmware._fileStatus = FileStatus.Downloading;

                // Set the local path of the firmware file
                vortexFirmware.LocalPath = filePath;

                // Add the firmware to the download progress dictionary
                shaAndDownloadingFilePath.TryAdd(vortexFirmware.Sha256, vortexFirmware);

                // Start the file download process asynchronously
                _logger.LogInformation($"Starting download of file {fileName} from {downloadLink}");

                // Fire-and-forget: the caller gets control back as soon as the download is queued.
                // A background failure is recorded in the error dictionary and vortexFirmware.error.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await StartDownloadFile(vortexFirmware, downloadLink.ToString(), filePath);
                    }
                    catch (Exception ex)
                    {
                        shaAndDownloadingFilePath.TryRemove(vortexFirmware.Sha256, out _);
                        RecordDownloadError(vortexFirmware, ex);
                        _logger.LogError(ex, "Error in StartDownloadFile");
                    }
                });
            }
            catch (Exception)
            {

                throw;
            }
           
        }

        /// <summary>
        /// Marks a failed download as an error and records it in the error dictionary, with a
        /// generic error when the failing step set none.
        /// </summary>
        private void RecordDownloadError(VortexFirmware vortexFirmware, Exception ex)
        {
            vortexFirmware._fileStatus = FileStatus.Error;

            if (ex is InsufficientSpaceException || ex is FirmwareNotFoundException || ex is CheckSumException || ex is VortexFirmwareServerException || ex is VortexFirmwareDownloadTimeoutException)
            {
                // These typed exceptions are raised only after the failing step has already
                // set vortexFirmware.error, so here it is only recorded. Note that TryAdd
                // keeps an existing entry if one is already stored for this SHA.
                shaAndErrorFilePath.TryAdd(vortexFirmware.Sha256, vortexFirmware);
            }
            else
            {
                // Capture the exception details in the vortexFirmware.error property.
                vortexFirmware.error = new Error()
                {
                    code = ErrorCodeType.DOWNLOAD_ERROR,
                    detail = ex.Message,
                    requestId = Guid.NewGuid().ToString(),
                    timestamp = DateTime.UtcNow
                };

                // Any other exception still leaves the firmware in the error dictionary, with
                // a generic 406 error built from the exception message.
                shaAndErrorFilePath.TryAdd(vortexFirmware.Sha256, vortexFirmware);
            }
        }

        /// <summary>
        /// Returns a random file name for the specified <see cref="VortexFirmware"/> object.
        /// </summary>
        /// <param name="vortexFirmware">The <see cref="VortexFirmware"/> object.</param>
        /// <returns>A random file name.</returns>
        private string GetRandomFileName(VortexFirmware vortexFirmware)
        {
            // The name is the first 5 SHA characters, the current UTC ticks and the extension
            // taken from the manifest path, e.g. "ab12c_638400000000000000.bin". The ticks keep
            // repeat downloads of the same firmware from sharing a file. A Sha256 shorter than 5
            // characters throws here.
            return $"{vortexFirmware.Sha256.Substring(0, 5)}_{DateTime.UtcNow.Ticks}.{vortexFirmware.Path.Split('.').Last()}";
        }

        /// <summary>
        /// Retrieves the download link for the specified <see cref="VortexFirmware"/> object.
        /// </summary>
        /// <param name="vortexFirmware">The <see cref="VortexFirmware"/> object.</param>
        /// <returns>The download link for the specified <see cref="VortexFirmware"/> object.</returns>
        private async Task<Uri> GetDownloadLink(VortexFirmware vortexFirmware)
        {
            // Only the PID is used to find the firmware in the cached manifest. The path comes
            // from the manifest entry, not from the caller's object.
            var vortexManifest = await _hmcService.GetCacheFirmwareManifestResponse();

            // Retrieve the path of the firmware file based on the PID
            var firmwarePath = vortexManifest.VortexFirmwares
                .FirstOrDefault(x => x.Pid == vortexFirmware.Pid)?.Path;

            if(firmwarePath == null)
            {
                vortexFirmware.error = new Error
                {
                    code = ErrorCodeType.FILE_NOT_FOUND,
                    detail = "Firmware path not found for PID: " + vortexFirmware.Pid,
                    timestamp = DateTime.UtcNow
                };

                vortexFirmware._fileStatus = FileStatus.Error;
                // If the firmware path is not found, throw an exception
                throw new FirmwareNotFoundException("Firmware path not found for PID: " + vortexFirmware.Pid);
            }

            // Construct the download link URL using the firmware path
            return new Uri(_storeService.GetVortexListUri(), firmwarePath);
        }

        /// <summary>
        /// Downloads the file from the specified URL and saves it to the specified file path.
        /// </summary>
        /// <param name="vortexFirmware">The VortexFirmware object representing the file.</param>
        /// <param name="downloadLink">The URL of the file to be downloaded.</param>
        /// <param name="filePath">The file path where the downloaded file will be saved.</param>
        /// <returns>An asynchronous task.</returns>
        private async Task StartDownloadFile(VortexFirmware vortexFirmware, string downloadLink, string filePath)
        {
            try
            {
                // Ensure the target directory exists
                if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                }

                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("MELTALIX/hma"); // Set the User-Agent header to MELTALIX/hma
                // The 60-second limit covers the whole GetAsync, which buffers the full body by
                // default. A slow large file can therefore time out, which surfaces below as
                // TaskCanceledException.
                httpClient.Timeout = TimeSpan.FromSeconds(60); // Set the timeout to 60 seconds

                // GET the file from the given url
                var response = await httpClient.GetAsync(downloadLink); // Send a GET request to the specified URL to download the file

                // If success, save the file to the specified file path
                if (response.IsSuccessStatusCode)
                {
                    // FileMode.Create truncates any existing file at this path, and FileShare.None
                    // blocks other readers until the copy finishes.
                    await using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fileStream); // Copy the content of the response to the file
                    }
                }
                else
                {
                    // Remove the firmware from the download progress dictionary
                    shaAndDownloadingFilePath.TryRemove(vortexFirmware.Sha256, out _);

                    var error = new Error
                    {
                        code = StatusCodes.Status404VortexServerReturnNotFound,
                        detail = $"Failed to download file. Status code: {response.StatusCode}",
                        timestamp = DateTime.UtcNow
                    };

                    // Set the error property in the vortexFirmware object
                    vortexFirmware.error = error;
                
                    // If the file doesn't download succeeded, throw an exception
                    throw new VortexFirmwareServerException($"Failed to download file. Status code: {response.StatusCode}");
                }

                // Check the Sha256 of the downloaded file to make sure it is correct
                if (FileHelper.CompareFileSha256(filePath, vortexFirmware.Sha256))
                {
                    // Remove the firmware from the downloading dictionary
                    shaAndDownloadingFilePath.TryRemove(vortexFirmware.Sha256, out _);

                    // Update the file status to completed
                    vortexFirmware._fileStatus = FileStatus.Completed;

                    // Add the firmware to the downloaded file dictionary
                    shaAndDownloadedFilePath.TryAdd(vortexFirmware.Sha256, vortexFirmware);
                }
                else
                {
                    // Remove the firmware from the download progress dictionary
                    shaAndDownloadingFilePath.TryRemove(vortexFirmware.Sha256, out _);

                    var error = new Error
                    {
                        code = StatusCodes.Status403VortexServerReturnChecksumFail,
                        detail = $"File {filePath} failed SHA256 validation.",
                        timestamp = DateTime.UtcNow
                    };

                    // Set the error property in the vortexFirmware object
                    vortexFirmware.error = error;

                    // If the file doesn't download succeeded, throw an exception
                    throw new CheckSumException($"File {filePath} failed SHA256 validation.");
                }
            }
            catch (Exception ex)
            {
                // HttpClient reports its timeout as TaskCanceledException. It is turned into a
                // timeout error here, and the rethrow is recorded by the detached task's handler.
                if (ex is TaskCanceledException)
                {
                    // Remove the firmware from the download progress dictionary
                    shaAndDownloadingFilePath.TryRemove(vortexFirmware.Sha256, out _);

                    var error = new Error
                    {
                        code = StatusCodes.Status408DownloadTimeout,
                        detail = $"Download timeout for file {filePath}.",
                        timestamp = DateTime.UtcNow
                    };

                    // Set the error property in the vortexFirmware object
                    vortexFirmware.error = error;

                    throw new VortexFirmwareDownloadTimeoutException($"Download timeout for file {filePath}.");
                }

                throw;
            }
        }

        /// <summary>
        /// Retrieves the size of a file at the specified firmware URL.
        /// </summary>
        /// <param name="firmwareUrl">The URL of the firmware file.</param>
        /// <returns>The size of the firmware file in bytes.</returns>
        private async Task<long> GetFileSize(string firmwareUrl)
        {
            try
            {
                using var client = new HttpClient();
                // The same User-Agent is sent by StartDownloadFile, so the size request and the
                // download pass the same server filter.
                client.DefaultRequestHeaders.UserAgent.ParseAdd("MELTALIX/hma"); //prevents nginx from filtering out the request based upon user-agent and returning 403

                var requestMessage = new HttpRequestMessage(HttpMethod.Head, firmwareUrl);

                var response = await client.SendAsync(requestMessage);

                if (response.IsSuccessStatusCode)
                {
                    // Callers read 0 as "unknown size", not as an empty file.
                    return response.Content.Headers.ContentLength ?? 0;
                }

                throw new Exception($"Failed to get file size. Status code: {response.StatusCode}");
            }

            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetFileSize");

                throw;
            }
        }

        /// <summary>
        /// Gets the list of VortexFirmware objects.
        /// </summary>
        /// <returns>A list of VortexFirmware objects.</returns>
        public async Task<List<VortexFirmware>> GetVortexFirmwares()
        {
            // Create a new list to store the firmware information
            var firmwareList = new List<VortexFirmware>();

            try
            {
                // Get the vortex manifest firmware version from vortex server
                var manifestResponse = await _hmcService.GetFirmwareManifestResponse();

                // Rebuilding the downloaded dictionary from disk first keeps the status lookups in
                // the loop current with files added or removed outside this service.
                await ProcessLocalDownloadedFileDict();

                // Iterate through each VortexFirmware object in the manifest
                foreach (var vortexFirmware in manifestResponse.VortexFirmwares)
                {
                    // Create a new VortexFirmware object and initialize its properties
                    var firmware = new VortexFirmware()
                    {
                        Pid = vortexFirmware.Pid,
                        Version = vortexFirmware.Version,
                        Sha256 = vortexFirmware.Sha256,
                        Path = vortexFirmware.Path,
                        DownloadedAt = DateTime.UtcNow,
                        _fileStatus = FileStatus.NotDownloaded,
                    };

                    // Process the local file information for the firmware. 
                    // This includes updating the LocalPath, _fileStatus, and DownloadedAt properties based on the local cache file status.
                    await ProcessLocalFileInfoStatus(firmware);

                    // Add the firmware object to the list
                    firmwareList.Add(firmware);
                }

                // Return the list of firmware information
                return firmwareList;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetVortexFirmwares");
                throw;
            }
        }

        /// <summary>
        /// Processes the local file information status for a VortexFirmware object.
        /// </summary>
        /// <param name="vortexFirmware">The VortexFirmware object to process.</param>
        private async Task ProcessLocalFileInfoStatus(VortexFirmware vortexFirmware)
        {
            if (vortexFirmware == null)
                throw new InvalidRequestException("PID " + vortexFirmware.Pid + " not found");

            // Precedence is downloaded, then downloading, then error. A SHA present on disk
            // reports Completed even while a new download of it is in progress.
            if (shaAndDownloadedFilePath.TryGetValue(vortexFirmware.Sha256, out var downloadedFile))
            {
                vortexFirmware.LocalPath = downloadedFile.LocalPath;
                vortexFirmware._fileStatus = FileStatus.Completed;
                vortexFirmware.DownloadedAt = downloadedFile.DownloadedAt;
            }
            else if (shaAndDownloadingFilePath.TryGetValue(vortexFirmware.Sha256, out var downloadingFile))
            {
                vortexFirmware.LocalPath = downloadingFile.LocalPath;
                vortexFirmware._fileStatus = FileStatus.Downloading;
                vortexFirmware.DownloadedAt = downloadingFile.DownloadedAt;
            }
            else if (shaAndErrorFilePath.TryGetValue(vortexFirmware.Sha256, out var downloadErrorFile))
            {
                vortexFirmware.LocalPath = downloadErrorFile.LocalPath;
                vortexFirmware._fileStatus = FileStatus.Error;
                vortexFirmware.DownloadedAt = downloadErrorFile.DownloadedAt;
                vortexFirmware.error = downloadErrorFile.error;
            }
            else
            {
                // With no record at all the path is empty and the status is NotDownloaded;
                // DownloadedAt keeps the value the caller set.
                vortexFirmware.LocalPath = string.Empty;
                vortexFirmware._fileStatus = FileStatus.NotDownloaded;
            }
        }

        public async Task<VortexFirmware> GetVCLFrimwareLinkInfo(VortexFirmware vortexFirmware)
        {
            var manifestResponse = await _hmcService.GetCacheFirmwareManifestResponse();
            // Returns null when the cached manifest has no entry for the PID.
            return manifestResponse.VortexFirmwares.FirstOrDefault(x => x.Pid == vortexFirmware.Pid);
        }

        /// <summary>
        /// Processes the local downloaded file dictionary.
        /// </summary>
        private async Task ProcessLocalDownloadedFileDict()
        {
            try
            {
                // Scan the dictionary for changes in the files
                if (Directory.Exists(LocalSetting.PublicFolder) && Directory.GetFiles(LocalSetting.PublicFolder).Any())
                {
                    var files = Directory.GetFiles(LocalSetting.PublicFolder);

                    foreach (var file in files)
                    {
                        // Skip files that an in-flight download is still writing, so a partial
                        // file is never hashed and listed as downloaded. Every other file in the
                        // public folder, whatever its name, is hashed and keyed by its content
                        // SHA-256.
                        if (!shaAndDownloadingFilePath.Values.Any(x => x.LocalPath.Equals(file, StringComparison.OrdinalIgnoreCase)))
                        {
                            var sha = FileHelper.GetFileSha256(file);

                            // Compute the SHA256 for the file.
                            shaAndDownloadedFilePath[sha] =
                                new VortexFirmware()
                                {
                                    Sha256 = sha,
                                    LocalPath = file,
                                    _fileStatus = FileStatus.Completed,
                                    DownloadedAt = new FileInfo(file).CreationTime
                                };
                        }

                    }
                    
                    // Remove the files from the dictionary if they are not in the public folder
                    foreach (var key in shaAndDownloadedFilePath.Keys.ToList())
                    {
                        // Drop entries whose file was deleted or whose content no longer matches
                        // the key. This runs after the scan, so a file replaced on disk is removed
                        // even though the scan re-added its new hash.
                        if (!File.Exists(shaAndDownloadedFilePath[key].LocalPath)||
                            !FileHelper.CompareFileSha256(shaAndDownloadedFilePath[key].LocalPath, key))
                        {
                            shaAndDownloadedFilePath.TryRemove(key, out _);
                        }
                    }

                }
                else
                {
                    // Clear the dictionary if the public folder is empty
                    shaAndDownloadedFilePath.Clear();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that listing firmware still works from
                // whatever dictionary state is left.
                _logger.LogError(ex, "Error in ProcessLocalDownloadedFileDict");
            }
           

        }
    }
}
