namespace HealthMonitor.Shared.Persistence.Http;

/// <summary>
/// Numeric error codes grouped by hundreds: 1xx request, 2xx login, 3xx add device, 4xx download.
/// </summary>
public static class ErrorCodeType{

    // INVALID REQUEST
    public const int INVALID_REQUEST = 101;           // service internal form validation error (network error)
    public const int NETWORK_ERROR = 102;          // CloudApiService networkerror 
    public const int Unknown_ERROR = 103;
    
    // LOGIN API ERROR
    public const int UserNotFound = 201;             // USER_NOT_FOUND
    public const int InvalidPassword = 202;          // INVALID_PASSWORD

    public const int ResetPasswordRequired = 203;          // RESET_PASSWORD_REQUIRED
    public const int PasswordExpired = 204;          // PASSWORD_EXPIRED
 
    /// <summary>
    /// Numeric counterpart of the INVALID_TOKEN auth string.
    /// </summary>
    public const int InvalidToken = 205;

    // ADD DEVICE API ERROR
    public const int INVALID_MAC = 301;          // Invalid MAC (Authentication fail)
    public const int ALREADY_ADDED = 302;        // already added
    public const int REACH_LIMIT = 303;          // Device number has been reached the limit 

    // DOWNLOAD API ERROR
    public const int FILE_NOT_FOUND = 401;           // file not found (Malwares file may be found)
    public const int INSUFFICIENT_SPACE = 402;       // storage space insufficient
    public const int CHECKSUM_ERROR = 403;           // integrity check failed
    /// <summary>
    /// Shares the number 404 but means a portal server error.
    /// </summary>
    public const int SERVER_ERROR = 404;             // HMC server error
    public const int DOWNLOAD_TIMEOUT = 405;         // HMC server download operation timeout
    public const int DOWNLOAD_ERROR = 406;           // general download error
}
