using HealthMonitor.Shared.Persistence.Http;

namespace HealthMonitor.Core.Helper;

/// <summary>
/// Download failure codes of the firmware service, as ErrorCodeType numbers them.
/// </summary>
public static class StatusCodes
{
    public const int Status404VortexServerReturnNotFound = ErrorCodeType.SERVER_ERROR;
    public const int Status403VortexServerReturnChecksumFail = ErrorCodeType.CHECKSUM_ERROR;
    public const int Status408DownloadTimeout = ErrorCodeType.DOWNLOAD_TIMEOUT;
}
