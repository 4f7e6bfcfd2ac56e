/*
 * Defines the payloads exchanged with on-premises services: login, system info, status, remote
 * access and system event bodies, plus string codes for event and device types and the relay
 * requests sent to a device. ExportTypes checks an export type and derives its content type and
 * file name without regard to case. Each relay request subclass sets Action, a UTC Timestamp and a
 * new GUID RequestId in its constructor, so every instance gets its own request id. DeviceState
 * and SubDeviceState leave out null members in both JSON and BSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using HealthMonitor.Shared.Persistence.Models;
using HealthMonitor.Shared.Service;
using Microsoft.Extensions.Logging;

namespace HealthMonitor.Shared.Persistence
{
    internal class OnPremisesRequest
    {
    }

    public class OnPremisesLoginRequest
    {
        public string CallerVersion { get; set; }
        public string? ServiceVersion { get; set; }
        public int Port { get; set; }
    }

    public class OnPremisesSystemInfoRequest
    {
        public List<string> IpAddressList { get; set; }
        public List<string> MacAddressList { get; set; }
        public string ModelName { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Each flag is an independent condition, and all start as false, so a flag that is never set
    /// reads as not raised.
    /// </summary>
    public class OnPremisesServiceStatusRequesting
    {
        public bool DiskFailed { set; get; }
        public bool NetworkHigh { set; get; }
        public bool NetworkSessionHigh { set; get; }
        public bool Offline { set; get; }
        public bool ServerCpuHigh { set; get; }
        public bool ServerLoginFailed { set; get; }
        public bool ServerMemoryHigh { set; get; }
        public bool SmartError { set; get; }
    }

    public class OnPremisesSubDevicesRequest
    {
        public List<SubDevice> SubDevices { get; set; }
    }

    public class OnPremisesStatusRequest
    {
        public string VortexDeviceId { get; set; }
        public ServiceStatus serviceStatus { get; set; }
        public List<SubDevice> SubDevices { get; set; }
    }

    public class OnPremisesRemoteAccessRequest
    {
        public bool Enabled { get; set; }
        public string? FrpUrl { get; set; }
    }

    /// <summary>
    /// The members keep these lowercase names as they stand; isRecording is nullable, so a caller
    /// can send an event with no recording state.
    /// </summary>
    public class OnPremiseSystemEventRequest
    {
        public string deviceId { get; set; }
        public DateTime time { get; set; }
        public string type { get; set; }
        public string deviceType { get; set; }
        public bool isOnline { get; set; }
        public bool? isRecording { get; set; }
    }

    public class SystemEventTypeDefine
    {
        /// <summary>
        /// ONLINE and OFFLINE mark connection changes, and the remaining codes each name a failure
        /// or threshold condition.
        /// </summary>
        public const string DeviceConnected = "ONLINE";
        public const string DeviceDisconnected = "OFFLINE";

        public const string FirmwareUpdateFailed = "FIRMWARE_UPDATE_FAILED";
        public const string RecordingError = "RECORDING_ERROR";
        public const string SDCardError = "SDCARD_ERROR";
        public const string SDCardLifeExpectancy = "SDCARD_LIFE_EXPECTANCY";
        public const string DiskFailed = "DISK_FAILED";
        public const string DiskFull = "DISK_FULL";
        public const string NvrPoeError = "NVR_POE_ERROR";
        public const string SMARTError = "SMART_ERROR";

        public const string CPU_High = "SERVER_CPU_HIGH";
        public const string Memory_High = "SERVER_MEMORY_HIGH";
        public const string Network_High = "NETWORK_HIGH";
        public const string Login_Failed = "SERVER_LOGIN_FAILED";
        public const string Network_Session_High = "NETWORK_SESSION_HIGH";
    }

    public class SystemEventDeviceDefine
    {
        /// <summary>
        /// String codes for the kind of device that raised a system event.
        /// </summary>
        public const string VSS = "VSS";
        public const string Devicemanager = "DEVICE_MANAGER";
        public const string LinuxNvr = "LINUX_NVR";
        public const string WindowsNvr = "WINDOWS_NVR";
        public const string Camera = "CAMERA";
    }

    public static class ExportTypes
    {
        public const string CamConfig = "cam_config";
        public const string CamReport = "cam_report";
        public const string VcaConfig = "vca_config";
        public const string VcaLog = "vca_log";

        /// <summary>
        /// Holds the lowercase codes, and IsValid compares lowercased input against this array, so
        /// entries must stay lowercase.
        /// </summary>
        public static readonly string[] ValidTypes = { CamConfig, CamReport, VcaConfig, VcaLog };

        public static bool IsValid(string? exportType)
        {
            // Null or empty input returns false before ToLower runs; otherwise the match ignores
            // case, so "VCA_LOG" is valid.
            return !string.IsNullOrEmpty(exportType) &&
                   ValidTypes.Contains(exportType.ToLower());
        }

        public static string GetContentType(string? exportType)
        {
            // Report and log exports are gzip; config types, null and unknown types all fall back
            // to application/octet-stream.
            return exportType?.ToLower() switch
            {
                CamConfig => "application/octet-stream",
                CamReport => "application/gzip",
                VcaConfig => "application/octet-stream",
                VcaLog => "application/gzip",
                _ => "application/octet-stream"
            };
        }

        public static string GetDefaultFileName(string deviceId, string exportType)
        {
            // The UTC timestamp has one-second resolution, so two calls in the same second for the
            // same device and type produce the same name.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            // The switch matches the lowercased type, but the name keeps the caller's casing. For
            // example, "cam1" and "VCA_LOG" give cam1_VCA_LOG_ plus the timestamp plus ".gz". A
            // null type leaves an empty segment, as in cam1__ plus the timestamp.
            return exportType?.ToLower() switch
            {
                CamConfig => $"{deviceId}_{exportType}_{timestamp}",
                CamReport => $"{deviceId}_{exportType}_{timestamp}.gz",
                VcaConfig => $"{deviceId}_{exportType}_{timestamp}",
                VcaLog => $"{deviceId}_{exportType}_{timestamp}.gz",
                _ => $"{deviceId}_{exportType}_{timestamp}"
            };
        }
    }

    // HealthCheck/Relay Models
    public class RelayRequest
    {
        /// <summary>
        /// The subclasses below set this to export_debug_file, upload_firmware or upload_config in
        /// their constructors.
        /// </summary>
        public string Action { get; set; }
        public string DeviceId { get; set; }
        public string? ExportType { get; set; }  // Optional for backward compatibility
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Only the subclass constructors fill this with a fresh GUID string, so a plain
        /// RelayRequest leaves it null unless the caller sets it.
        /// </summary>
        public string RequestId { get; set; }
        public string? DownloadUrl { get; set; } // Optional for backward compatibility
        public byte[]? ConfigData { get; set; }
        public string? FileName { get; set; }
        public string? Checksum { get; set; }
    }

    public class ExportDebugFileRequest : RelayRequest
    {
        public ExportDebugFileRequest()
        {
            Action = "export_debug_file";
            Timestamp = DateTime.UtcNow;
            RequestId = Guid.NewGuid().ToString();
        }
    }

    public class UploadFirmwareRequest : RelayRequest
    {
        public string DownloadUrl { get; set; }

        public UploadFirmwareRequest()
        {
            Action = "upload_firmware";
            Timestamp = DateTime.UtcNow;
            RequestId = Guid.NewGuid().ToString();
        }
    }

    public class UploadConfigRequest : RelayRequest
    {
        public byte[] ConfigData { get; set; }
        public string ConfigType { get; set; }
        public string FileName { get; set; }
        public string Checksum { get; set; }

        public UploadConfigRequest()
        {
            Action = "upload_config";
            Timestamp = DateTime.UtcNow;
            RequestId = Guid.NewGuid().ToString();
        }
    }

    public class UploadResponse
    {
        public string RequestId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public DateTime ProcessedAt { get; set; }
        public string ErrorCode { get; set; }
    }

    public class DeviceStatusData
    {
        /// <summary>
        /// DeviceId and DeviceType start as empty strings, so a new instance holds no null in them
        /// until a caller assigns one.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string DeviceType { get; set; } = "";
        public ServiceStatus Status { get; set; }
        public DeviceState State { get; set; }
    }

    public class DeviceState
    {
        /// <summary>
        /// While null, this is left out of JSON output and not written to BSON, so payloads and
        /// documents without a task state carry no taskState member.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        [MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfNull]
        public DeviceTaskState? taskState { get; set; }
    }

    public class SubDeviceState
    {
        /// <summary>
        /// The same null omission as DeviceState.taskState, applied here to the firmware upgrade
        /// state.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        [MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfNull]
        public FWUpgradeState? fWUpgradeState { get; set; }
    }
}
