/*
 * String error codes matching the names noted beside ErrorCodeType's numeric codes; UNKNOWN_ERROR
 * and NETWORK_ERROR also appear in DeviceErrorCode, so the string alone doesn't identify which
 * call failed.
 */
namespace HealthMonitor.Shared.Persistence.Http;

public static class AuthErrorCode {
    public const string UserNotFound = "USER_NOT_FOUND";
    public const string InvalidPassword = "INVALID_PASSWORD";
    public const string Unknown_ERROR = "UNKNOWN_ERROR";
    public const string NEWORK_ERROR = "NETWORK_ERROR";
    public const string INVALID_REQUEST = "INVALID_REQUEST";
    public const string ResetPasswordRequired = "RESET_PASSWORD_REQUIRED";
    public const string PasswordExpired = "PASSWORD_EXPIRED";
    public const string InvalidToken = "INVALID_TOKEN";

}
