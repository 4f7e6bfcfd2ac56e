/*
 * Device task states; since Available is 0, default(DeviceTaskState) means Available.
 */
namespace HealthMonitor.Shared.Persistence;

public enum DeviceTaskState {
    NotAvailable = -1,
    Available = 0,
    ExportConfig = 1,
    FirmwareUploading = 2,
    FirmwareUpdating = 3,
    UploadConfig = 4,
}
