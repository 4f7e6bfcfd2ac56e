/*
 * Data transfer shapes for device and NVR APIs: aggregate server and camera counts, an NVR key
 * pair, the NVR login reply, and NVR statistics split into nested sections plus per-channel
 * key/count lists. Each labelled property carries three attributes. CsvHelper's Name sets the CSV
 * column header, while DisplayName and Display supply UI labels, so changing one label leaves the
 * others as they are. DeviceExtendInfo also serves as a SqlSugar shape, with its free-form extra
 * data kept in a JSON column.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;
using Newtonsoft.Json.Linq;
using SqlSugar;
using Meltalix.Shared.Data.Data;
using DisplayAttribute = System.ComponentModel.DataAnnotations.DisplayAttribute;

namespace Meltalix.Shared.Data.Dto;

/// <summary>
/// Display(Name) holds the short form, so both connectedServerCount and connectedDeviceCount show
/// Online there, while Name and DisplayName keep the full and distinct headers.
/// </summary>
public class DeviceExtendInfo
{
    /// <summary>
    /// servers count
    /// </summary>
    [Name("Servers")]
    [DisplayName("Servers")]
    [Display(Name = "Servers")]
    public int serverCount { get; set; }

    /// <summary>
    /// servers connected count
    /// </summary>
    [Name("Online Servers")]
    [DisplayName("Online Servers")]
    [Display(Name = "Online")]
    public int connectedServerCount { get; set; }

    /// <summary>
    /// servers disconnected count
    /// </summary>
    [Name("Offline Servers")]
    [DisplayName("Offline Servers")]
    [Display(Name = "Offline")]
    public int disconnectedServerCount { get; set; }

    /// <summary>
    /// cameras count
    /// </summary>
    [Name("Cameras")]
    [DisplayName("Cameras")]
    [Display(Name = "Cameras")]
    public int deviceCount { get; set; }

    /// <summary>
    /// cameras connected count
    /// </summary>
    [Name("Online Cameras")]
    [DisplayName("Online Cameras")]
    [Display(Name = "Online")]
    public int connectedDeviceCount { get; set; }

    /// <summary>
    /// cameras disconnected count
    /// </summary>
    [Name("Offline Cameras")]
    [DisplayName("Offline Cameras")]
    [Display(Name = "Offline")]
    public int disconnectedDeviceCount { get; set; }

    /// <summary>
    /// recording cameras count
    /// </summary>
    [Name("Recording Cameras")]
    [DisplayName("Recording Cameras")]
    [Display(Name = "Recording")]
    public int recordingDeviceCount { get; set; }

    /// <summary>
    /// SqlSugar serializes this JObject to JSON for its column and parses it back on read, so extra
    /// data of any shape fits without a schema change.
    /// </summary>
    [Name("Extend Info")]
    [SugarColumn(IsJson = true)]
    public JObject extendInfo { get; set; }
}

public class NVRSystemKey
{
    public string e { get; set; }
    public string n { get; set; }
}


public class NVRLoginResponse
{
    public string username { get; set; }
    public string group { get; set; }
    public string _SID_ { get; set; }

    /// <summary>
    /// When System.Text.Json reads the reply, it puts every property other than username, group and
    /// _SID_ here, keyed by name, with values held as JsonElement instances.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, object> otherProp { get; set; }
}


public class NVRRespStats
{
    [Name("CPU usage")]
    [DisplayName("CPU usage")]
    [Display(Name = "CPU usage")]
    public CpuUsage cpuUsage { get; set; }

    [Name("Memory usage")]
    [DisplayName("Memory usage")]
    [Display(Name = "Memory usage")]
    public MemoryUsage memoryUsage { get; set; }

    [Name("NVR information")]
    [DisplayName("NVR information")]
    [Display(Name = "NVR information")]
    public NvrInfo nvrInfo { get; set; }

    [Name("Storage")]
    [DisplayName("Storage")]
    [Display(Name = "Storage")]
    public Storage storage { get; set; }

    [Name("Cyber Security")]
    [DisplayName("Cyber Security")]
    [Display(Name = "Cyber Security")]
    public CyberSecurity cyberSecurity { get; set; }

    [Name("PoE Status")]
    [DisplayName("PoE Status")]
    [Display(Name = "PoE Status")]
    public PoeStatus poeStatus { get; set; }

    [Name("Channel Statistics")]
    [DisplayName("Channel Statistics")]
    [Display(Name = "Channel Statistics")]
    public ChannelsStats channelStats { get; set; }
}

/// <summary>
/// Each of the three key/count lists starts empty, so a reply that leaves a section out still
/// yields an empty list.
/// </summary>
public class ChannelsStats
{
    [Name("Recording status")]
    [DisplayName("Recording status")]
    [Display(Name = "Recording status")]
    public List<StatsDict> recordingStatusStats { get; set; } = [];

    [Name("Camera status")]
    [DisplayName("Camera status")]
    [Display(Name = "Camera status")]
    public List<StatsDict> cameraStatusStats { get; set; } = [];

    [Name("Recording mode")]
    [DisplayName("Recording mode")]
    [Display(Name = "Recording mode")]
    public List<StatsDict> recordingModeStats { get; set; } = [];
}

/// <summary>
/// Holds one string key and its integer value. ChannelsStats keeps lists of these rather than a
/// dictionary, so duplicate keys survive and order is preserved.
/// </summary>
public class StatsDict
{
    public string key { get; set; }
    public int value { get; set; }
}
