using System;
using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;

namespace Meltalix.Shared.Data.Data
{
    /// <summary>
    /// Device tree node as returned to health monitoring; the Name attributes fix the CSV column
    /// headers and display labels, so renaming them changes exported files.
    /// </summary>
    public class HMdeviceTreeResp
    {
        /// <summary>
        /// children data
        /// </summary>
        public List<VSSDevice> children { get; set; }

        /// <summary>
        /// connected status of device communication
        /// TRUE for connected, FALSE for connection lost
        /// </summary>
        public bool connected { get; set; }

        /// <summary>
        /// [MV]device main ip
        /// </summary>
        [Name("IP")]
        [DisplayName("IP")]
        [Display(Name = "IP")]
        public string ip { get; set; }

        /// <summary>
        /// device model name
        /// </summary>
        [Name("Model name")]
        [DisplayName("Model name")]
        [Display(Name = "Model name")]
        public string model { get; set; }

        /// <summary>
        /// device OSD name
        /// </summary>
        [Name("Name")]
        [DisplayName("Name")]
        [Display(Name = "Name")]
        public string name { get; set; }

        /// <summary>
        /// device MAC address
        /// </summary>
        [Name("SDK reference")]
        [DisplayName("SDK reference")]
        [Display(Name = "SDK reference")]
        public string nodeUID { get; set; }

        /// <summary>
        /// device port
        /// </summary>
        public int port { get; set; }

        /// <summary>
        /// device firmware version
        /// </summary>
        [Name("Version")]
        [DisplayName("Version")]
        [Display(Name = "Version")]
        public string version { get; set; }
        /// <summary>
        /// Extended statistics for the device; may be null when no details were collected.
        /// </summary>
        public DeviceExtendInfo DeviceStats { get; set; }
        public bool processBusy { get; set; }

        /// <summary>
        /// updateTime
        /// </summary>
        public DateTime updateTime { get; set; }
    }

    /// <summary>
    /// Recording storage summary for one recording group on a server.
    /// </summary>
    public class ServerHDDInfo
    {
        /// <summary>
        /// uniqueid
        /// </summary>
        public string groupName { get; set; }

        public int recordedDays { get; set; }

        public string recordingGroup { get; set; }

        /// <summary>
        /// Estimated available days for recording
        /// </summary>
        public int remainingDays { get; set; }

        /// <summary>
        /// Each entry is one recording path of the group; may mix local drives and NAS shares.
        /// </summary>
        public List<VolumeList> volumeList { get; set; }
    }
    public class VolumeList
    {
        public bool isNAS { get; set; }

        public string recordingPath { get; set; }

        /// <summary>
        /// Space values are kept as strings, so they are not summed or compared as numbers here.
        /// </summary>
        public string remainingSpace { get; set; }
        public string totalSpace { get; set; }
        public double usedPercentage { get; set; }
        public bool forTestHDD { get; set; }

        /// <summary>
        /// Extract drive letter from recording path (for local drives only)
        /// </summary>
        public string driveLetter
        {
            get
            {
                // NAS paths have no drive letter, so an empty string is returned for them and for
                // a missing path.
                if (isNAS || string.IsNullOrEmpty(recordingPath))
                {
                    return string.Empty;
                }
                // Extract first 2 characters which should be drive letter (e.g., "C:")
                if (recordingPath.Length >= 2)
                {
                    // For "D:\Record" this yields "D:"; no check is made that the second character
                    // is a colon.
                    return recordingPath.Substring(0, 2);
                }
                return string.Empty;
            }
        }
    }
    /// <summary>
    /// Mail server settings; the password is held as plain text in this model.
    /// </summary>
    public class SMTPServer
    {
        public string id { get; set; }
        public string ip { get; set; }
        public bool isDefault { get; set; }

        public string password { get; set; }
        public int port { get; set; }
        public bool requireAuth { get; set; }
        public bool useSSL { get; set; }
        public string username { get; set; }
    }

    public class RecordingMode
    {
        public string groupId { get; set; }

        public string nodeId { get; set; }

        public string recordingMode { get; set; }
    }

    /// <summary>
    /// Brand codes are four-letter identifiers; the BRAND_DISPLAY values are the matching labels
    /// shown to users.
    /// </summary>
    public class VSSDefine
    {
        public const string REMOVED_CAMERAS = "Removed Cameras";

        // brand type
        public const string BRAND_ONVIF = "ONVI";
        public const string BRAND_MELTALIX = "VVTK";
        public const string BRAND_RTSP = "URLC";

        public const string BRAND_DISPLAY_ONVIF = "ONVIF";
        public const string BRAND_DISPLAY_MELTALIX = "MELTALIX";
        public const string BRAND_DISPLAY_RTSP = "RTSP";

        public const string RECORDING_MODE_NONE = "None";
        public const string RECORDING_MODE_NOTSUPPORT = "Not Supported";
        /// <summary>
        /// Account names compared against device accounts; they are not user-facing text.
        /// </summary>
        public const string NVR_DEFAULT_ACCOUNT = "$$StationUser$$";
        public const string NVR_CLOUND_ACCOUNT = "meltalixmvaas";
    }

    /// <summary>
    /// Placeholder strings written into text fields and exports in place of missing or non-numeric
    /// values.
    /// </summary>
    public class DataDef
    {
        /// <summary>
        /// Common Data
        /// 
        /// NaN -> not a number
        /// Empty -> string is empty (null or have something)
        /// </summary>
        public const string NaN = "NaN";
        public const string Empty = "Empty";

        /// <summary>
        /// Zero, TRUE and FALSE are string forms so they can be stored in string columns.
        /// </summary>
        public const string Zero = "0";

        public const string Recording_Yes = "Yes";
        public const string Recording_No = "No";

        public const string TRUE = "true";
        public const string FALSE = "false";
    }
}
