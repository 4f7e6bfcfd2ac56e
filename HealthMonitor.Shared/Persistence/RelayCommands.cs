/*
 * Snake_case command key strings, one each for debug export, firmware and config upload, remote
 * access, system info, device status and device commands.
 */
namespace HealthMonitor.Shared.Persistence;

public static class RelayCommands {
    public const string ExportDebugFile = "export_debug_file";
    public const string UploadFirmware = "upload_firmware";
    public const string UploadConfig = "upload_config";
    public const string RemoteAccess = "remote_access";
    public const string SystemInfo = "system_info";
    public const string DeviceStatus = "device_status";
    public const string DeviceCommand = "device_command";
}
