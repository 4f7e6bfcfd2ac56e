/*
 * Models an NVR health report as a tree of plain data classes. NvrHealthStatusResp holds device
 * info, CPU and memory usage, storage, per-channel status, session counters and PoE port state,
 * each in its own nested type. The classes hold no logic apart from three read-only properties
 * that flatten lists into display strings: NIC details on NvrInfo, and disk and volume statuses on
 * Storage. CsvHelper Name attributes set CSV column headers, and DisplayName and Display supply
 * labels for component-model and data-annotation readers. SystemEventType collects string codes
 * for system events.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CsvHelper.Configuration.Attributes;

namespace Meltalix.Shared.Data.Data;

/// <summary>
/// Root of the report. None of its reference-typed members is initialized here, so any of them can
/// be null after deserialization, and the display properties guard only their own lists.
/// </summary>
public class NvrHealthStatusResp
{
    public NvrInfo nvrInfo { get; set; }
    [Display(Name="CPU usage")]
    public CpuUsage cpuUsage { get; set; }
    [Display(Name = "Memory usage")]
    public MemoryUsage memoryUsage { get; set; }
    public Storage storage { get; set; }
    public List<ChannelStatus> channelStatus { get; set; }
    public CyberSecurity cyberSecurity { get; set; }
    public PoeStatus poeStatus { get; set; }
}

public class Bandwidth
{
    public List<NetworkAdapter> networkAdapters { get; set; }
}

public class ChannelStatus
{
    public int channel { get; set; }
    public string cameraStatus { get; set; }
    public Recording recording { get; set; }
    public string mac { get; set; }
    public string model { get; set; }
    public string main_stream { get; set; }
    public string sub_stream { get; set; }
}

/// <summary>
/// usagePercentage is a double, so fractional values such as 37.5 are kept as sent.
/// </summary>
public class CpuUsage
{
    [Name("CPU usage")]
    [DisplayName("CPU usage")]
    [Display(Name = "CPU usage")]
    public double usagePercentage { get; set; }
}

/// <summary>
/// Session and password-error counts are integers, while the upload and download amounts are
/// strings, so any unit text in them is passed through unparsed.
/// </summary>
public class CyberSecurity
{
    [Name("TCP Sessions")]
    [DisplayName("TCP Sessions")]
    [Display(Name = "TCP Sessions")]
    public int tcpSessions { get; set; }
    [Name("UDP Sessions")]
    [DisplayName("UDP Sessions")]
    [Display(Name = "UDP Sessions")]
    public int udpSessions { get; set; }
    [Name("TCP Upload")]
    [DisplayName("TCP Upload")]
    [Display(Name = "TCP Upload")]
    public string tcpUpload { get; set; }
    [Name("TCP Download")]
    [DisplayName("TCP Download")]
    [Display(Name = "TCP Download")]
    public string tcpDownload { get; set; }
    [Name("UDP Upload")]
    [DisplayName("UDP Upload")]
    [Display(Name = "UDP Upload")]
    public string udpUpload { get; set; }
    [Name("UDP Download")]
    [DisplayName("UDP Download")]
    [Display(Name = "UDP Download")]
    public string udpDownload { get; set; }
    [Name("Local Password Errors")]
    [DisplayName("Local Password Errors")]
    [Display(Name = "Local Password Errors")]
    public int localPasswordErrors { get; set; }
    [Name("Web Password Errors")]
    [DisplayName("Web Password Errors")]
    [Display(Name = "Web Password Errors")]
    public int webPasswordErrors { get; set; }
}

/// <summary>
/// One physical disk. capacity and freeSpace are strings kept as received, and temperature is an
/// int whose unit is not fixed here.
/// </summary>
public class Disk
{
    [Name("Disk ID")]
    [DisplayName("Disk ID")]
    [Display(Name = "Disk ID")]
    public int diskId { get; set; }
    /// <summary>
    /// NONE, CRITICAL, INITIALIZING, NORMAL, RECOVERING
    /// </summary>
    [Name("Disk status")]
    [DisplayName("Disk status")]
    [Display(Name = "Disk status")]
    public string status { get; set; }
    [Name("Disk model")]
    [DisplayName("Disk model")]
    [Display(Name = "Disk model")]
    public string model { get; set; }
    [Name("Disk Serial Number")]
    [DisplayName("Disk Serial Number")]
    [Display(Name = "Disk Serial Number")]
    public string serialNumber { get; set; }
    [Name("Disk Firmware Version")]
    [DisplayName("Disk Firmware Version")]
    [Display(Name = "Disk Firmware Version")]
    public string firmwareVersion { get; set; }
    [Name("Capacity")]
    [DisplayName("Capacity")]
    [Display(Name = "Capacity")]
    public string capacity { get; set; }
    [Name("Free Space")]
    [DisplayName("Free Space")]
    [Display(Name = "Free Space")]
    public string freeSpace { get; set; }
    [Name("Disk Temperature")]
    [DisplayName("Disk Temperature")]
    [Display(Name = "Disk Temperature")]
    public int temperature { get; set; }
    [Name("SMART Info")]
    [DisplayName("SMART Info")]
    [Display(Name = "SMART Info")]
    public SmartInfo smartInfo { get; set; }
}

/// <summary>
/// Holds raw amounts rather than a percentage, unlike CpuUsage; total and used share a unit that
/// this type does not state.
/// </summary>
public class MemoryUsage
{
    public double total { get; set; }
    public double used { get; set; }
}

public class NetworkAdapter
{
    public string adapterName { get; set; }
    /// <summary>
    /// Connect, Disconnect
    /// </summary>
    public string status { get; set; }
}

/// <summary>
/// Identity, network, firmware and clock details of the NVR itself.
/// </summary>
public class NvrInfo
{
    [Name("NVR Name")]
    [DisplayName("NVR Name")]
    [Display(Name = "NVR name")]
    public string nvrName { get; set; }
    [Name("NVR UID")]
    [DisplayName("NVR UID")]
    [Display(Name = "NVR UID")]
    public string nvrUid { get; set; }
    [Name("NVR NIC Info")]
    [DisplayName("NVR NIC Info")]
    [Display(Name = "NVR NIC Info")]
    public List<NvrNICInfo> nvrNICInfo { get; set; }
    /// <summary>
    /// Read-only HTML view of nvrNICInfo. Each NIC becomes four labelled lines joined by &lt;br
    /// /&gt;, and NICs are separated by "  &lt;br /&gt; ". For two NICs this gives "Name: a&lt;br
    /// /&gt;IP Address: …&lt;br /&gt;IPv6 Address: …&lt;br /&gt;MAC Address: …  &lt;br /&gt; Name:
    /// b…". A null or empty list yields an empty string, and a null field prints as nothing after
    /// its label.
    /// </summary>
    [Name("NVR NIC Info")]
    [DisplayName("NVR NIC Info")]
    [Display(Name = "NVR NIC Info")]
    public string DisplayNvrNicInfo
    {
        get
        {
            if (nvrNICInfo == null || !nvrNICInfo.Any())
                return string.Empty;

            var items = nvrNICInfo.Select(nic =>
                        $"Name: {nic.name}<br />" +
                        $"IP Address: {nic.ipAddr}<br />" +
                        $"IPv6 Address: {nic.ipv6Addr}<br />" +
                        $"MAC Address: {nic.macAddr}");

            return string.Join("  <br /> ", items) ?? "";
        }
    }
    [Name("NVR Firmware Version")]
    [DisplayName("NVR Firmware Version")]
    [Display(Name = "NVR Firmware Version")]
    public string nvrFirmwareVersion { get; set; }
    [Name("NVR Time Settings")]
    [DisplayName("NVR Time Settings")]
    [Display(Name = "NVR Time Settings")]
    public NvrTimeSettings nvrTimeSettings { get; set; }
    /// <summary>
    /// Stored as a long whose unit is not given here, unlike NvrTimeSettings.time, which is marked
    /// as Unix time.
    /// </summary>
    [Name("NVR Last Boot Time")]
    [DisplayName("NVR Last Boot Time")]
    [Display(Name = "NVR Last Boot Time")]
    public long nvrLastBootTime { get; set; }
}

public class NvrNICInfo
{
    public string name { get; set; }
    public string ipAddr { get; set; }
    public string ipv6Addr { get; set; }
    public string macAddr { get; set; }
}

public class NvrTimeSettings
{
    /// <summary>
    /// Unix time
    /// </summary>
    public long time { get; set; }
    public string timezone { get; set; }
    public bool isDST { get; set; }
    /// <summary>
    /// Manual, Internet
    /// </summary>
    public string ntp { get; set; }
}

/// <summary>
/// totalPorts is a separate count, and nothing here ties it to the number of entries in ports.
/// </summary>
public class PoeStatus
{
    public int totalPorts { get; set; }
    [Name("Connected port")]
    [DisplayName("Connected port")]
    [Display(Name = "Connected port")]
    public List<Port> ports { get; set; }
}

/// <summary>
/// One PoE port. channel is a string here while ChannelStatus.channel is an int, so matching the
/// two needs a conversion.
/// </summary>
public class Port
{
    public int port { get; set; }
    public string status { get; set; }
    public string powerUsage { get; set; }
    [Name("Connected port")]
    [DisplayName("Connected port")]
    [Display(Name = "Connected port")]
    public bool deviceConnected { get; set; }
    public string mac { get; set; }
    public string channel { get; set; }
}

/// <summary>
/// rebuildProgress is a string, lastRebuild a long and errors a list of strings; none of them are
/// parsed or checked here.
/// </summary>
public class RaidInfo
{
    /// <summary>
    /// JBOD, RAID0, RAID1, RAID5, RAID6
    /// </summary>
    public string type { get; set; }
    /// <summary>
    /// CRITICAL, INITIALIZING, NORMAL,  RECOVERING, ERROR
    /// </summary>
    public string status { get; set; }
    public string rebuildProgress { get; set; }
    public long lastRebuild { get; set; }
    public List<string> errors { get; set; }
}

public class Recording
{
    /// <summary>
    /// Manual, Continuous recording, motion detection
    /// </summary>
    public string mode { get; set; }
    /// <summary>
    /// Ready,None
    /// </summary>
    public string status { get; set; }
    /// <summary>
    /// Nested integer lists whose layout comes from the sender; nothing here checks their sizes.
    /// </summary>
    public List<List<int>> schedules { get; set; }
}

/// <summary>
/// SMART counters for one disk, held as plain ints.
/// </summary>
public class SmartInfo
{
    public int powerOnHours { get; set; }
    public int errorRate { get; set; }
    public int reallocatedSectorsCount { get; set; }
    public int spinRetryCount { get; set; }
    public int powerCycleCount { get; set; }
}

/// <summary>
/// Holds the per-disk and per-volume lists, plus two summary strings built from them on each read.
/// </summary>
public class Storage
{
    [Name("sataPorts")]
    [DisplayName("sataPorts")]
    [Display(Name = "sataPorts")]
    public int sataPorts { get; set; }
    public List<Disk> disks { get; set; }
    public List<Volume> volumes { get; set; }   

    /// <summary>
    /// Joins the disk statuses in list order with " / ", so NORMAL then CRITICAL gives "NORMAL /
    /// CRITICAL". A null or empty list gives an empty string, and a null status becomes an empty
    /// segment.
    /// </summary>
    [DisplayName("Disks Status")]
    [Display(Name = "Disks Status")]
    [Name("Disks Status")]
    public string DisksStatusDisplay
    {
        get
        {
            if (disks == null || !disks.Any())
                return string.Empty;

            return string.Join(" / ", disks.Select(d => d.status));
        }
    }

    /// <summary>
    /// Same join over volume statuses, so two NORMAL volumes give "NORMAL / NORMAL"; a null or
    /// empty list also gives an empty string.
    /// </summary>
    [DisplayName("Volumes Status")]
    [Display(Name = "Volumes Status")]
    [Name("Volumes Status")]
    public string VolumesStatusDisplay
    {
        get
        {
            if (volumes == null || !volumes.Any())
                return string.Empty;

            return string.Join(" / ", volumes.Select(v => v.status));
        }
    }
}

public class Volume
{
    public int volumeId { get; set; }
    public string status { get; set; }
    public RaidInfo raidInfo { get; set; }
    public string capacity { get; set; }
    public string freeSpace { get; set; }
    /// <summary>
    /// Holds plain ints; nothing here checks them against Storage.disks.
    /// </summary>
    public List<int> disks { get; set; }
}

/// <summary>
/// Event type codes held as string constants. DeviceConnected and ONLINE, DeviceDisconnected and
/// OFFLINE, and FirmwareUpdateFailed and FIRMWARE_UPDATE_FAILED have equal values, so comparing
/// codes cannot tell the names in each pair apart.
/// </summary>
public class SystemEventType
{
    /// <summary>
    /// 裝置連線
    /// </summary>
    public const string DeviceConnected = "ONLINE";
    /// <summary>
    /// 裝置離線
    /// </summary>
    public const string DeviceDisconnected = "OFFLINE";
    /// <summary>
    /// 韌體更新失敗
    /// </summary>
    public const string FirmwareUpdateFailed = "FIRMWARE_UPDATE_FAILED";

    /// <summary>
    /// 裝置連線
    /// </summary>
    public const string ONLINE = "ONLINE";
    /// <summary>
    /// 裝置離線
    /// </summary>
    public const string OFFLINE = "OFFLINE";
    /// <summary>
    /// Camera離線
    /// </summary>
    public const string CAMERA_OFFLINE = "CAMERA_OFFLINE";
    /// <summary>
    /// Camera連線
    /// </summary>
    public const string CAMERA_ONLINE = "CAMERA_ONLINE";
    /// <summary>
    /// 錄影異常
    /// </summary>
    public const string RECORDING_ERROR = "RECORDING_ERROR";
    /// <summary>
    /// 韌體更新失敗
    /// </summary>
    public const string FIRMWARE_UPDATE_FAILED = "FIRMWARE_UPDATE_FAILED";
    /// <summary>
    /// 伺服器離線
    /// </summary>
    public const string SERVER_OFFLINE = "SERVER_OFFLINE";
    /// <summary>
    /// 伺服器連線
    /// </summary>
    public const string SERVER_ONLINE = "SERVER_ONLINE";
    /// <summary>
    /// 硬碟已滿
    /// </summary>
    public const string DISK_FULL = "DISK_FULL";
    /// <summary>
    /// 硬碟損壞
    /// </summary>
    public const string DISK_FAILED = "DISK_FAILED";
    /// <summary>
    /// POE異常
    /// </summary>
    public const string NVR_POE_ERROR = "NVR_POE_ERROR";
    /// <summary>
    /// CPU高使用率
    /// </summary>
    public const string SERVER_CPU_HIGH = "SERVER_CPU_HIGH";
    /// <summary>
    /// 記憶體高使用率
    /// </summary>
    public const string SERVER_MEMORY_HIGH = "SERVER_MEMORY_HIGH";
    /// <summary>
    /// 高網路使用率
    /// </summary>
    public const string NETWORK_HIGH = "NETWORK_HIGH";
    /// <summary>
    /// SMART異常
    /// </summary>
    public const string SMART_ERROR = "SMART_ERROR";
    /// <summary>
    /// 伺服器登入失敗
    /// </summary>
    public const string SERVER_LOGIN_FAILED = "SERVER_LOGIN_FAILED";
    /// <summary>
    /// 高網路連線
    /// </summary>
    public const string NETWORK_SESSION_HIGH = "NETWORK_SESSION_HIGH";
}
