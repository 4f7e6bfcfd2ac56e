/*
 * Error strings for adding devices, paired with ErrorCodeType's 301–303 numbers; NETWORK_ERROR and
 * UNKNOWN_ERROR match AuthErrorCode.
 */
namespace HealthMonitor.Shared.Persistence.Http;

public static class DeviceErrorCode {
    public const string InvalidMac = "INVALID_MAC";
    public const string AlreadyAdded = "ALREADY_ADDED";
    public const string ReachLimit = "REACH_LIMIT";
    public const string NetworkError = "NETWORK_ERROR";
    public const string Unknown_ERROR = "UNKNOWN_ERROR";

}
