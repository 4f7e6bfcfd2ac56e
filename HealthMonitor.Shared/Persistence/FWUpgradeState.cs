/*
 * Firmware upgrade progress, numbered in step order through download, MD5 check, PKI check,
 * upgrade and rollback; the default 0 is Connected, not None.
 */
namespace HealthMonitor.Shared.Persistence;

public enum FWUpgradeState {

    None = -1,


    Connected =0,
    Received = 1,
    Cancel = 2,

    //Download
    Downloading = 3,
    DownloadSuccess = 4,
    DownloadFailed = 5,

    //MD5Validate
    MD5ValidationSuccess = 6,
    MD5ValidationFailed = 7,

    //PKIValidate
    PKIValidationSuccess = 8,
    PKIValidationFailed = 9,

    //Upgrade
    Upgrading = 10,
    UpgradeSuccess = 11,
    UpgradeFailed = 12,

    //Rollback
    RollbackSuccess = 13,
    RollbackFailed = 14
}
