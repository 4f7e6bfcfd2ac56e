namespace Meltalix.Shared.Data.Data;

/// <summary>
/// Numeric result codes; 0 means success and every other value is a failure.
/// </summary>
public class DMCodeDef
{
    /// <summary>
    /// 執行成功。
    /// </summary>
    public const int Success = 0;

    public const int InvalidRequest = 101;
    /// <summary>
    /// 驗證失敗。可能為帳號或密碼不符，或是沒有驗證token
    /// </summary>
    public const int AccessDenied = 105;

    /// <summary>
    /// 資料不存在。
    /// </summary>
    public const int DataNotExisted = 106;
}
