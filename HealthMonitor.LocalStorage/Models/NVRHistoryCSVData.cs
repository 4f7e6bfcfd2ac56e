/*
 * Flattens one DeviceHistory record into a CSV row for an NVR. The constructor copies the base
 * device fields and seeds every NVR statistic with a placeholder. It overwrites a placeholder only
 * when the NVR is online and the matching block of its response stats is present. CsvHelper
 * attributes fix the header text, column order, date format and ONLINE/OFFLINE booleans, while
 * DisplayName and Display give the same labels to UI and annotation consumers. ConvertSize and its
 * power helpers turn byte counts into the GB figures shown for memory.
 */
using CsvHelper.Configuration.Attributes;
using SqlSugar;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System;

namespace HealthMonitor.LocalStorage.Models
{
    public class NVRHistoryCSVData
    {
        [Name("Time")]
        [DisplayName("Time")]
        [Format("yyyy/MM/dd HH:mm:ss")]
        [Index(0)]
        public DateTime CreatedAt { get; set; }

        [Name("Status")]
        [DisplayName("Status")]
        [BooleanTrueValues("ONLINE")]
        [BooleanFalseValues("OFFLINE")]
        public bool connected { get; set; }

        [Name("Name")]
        [DisplayName("Name")]
        public string name { get; set; }

        [Name("Model name")]
        [DisplayName("Model name")]
        public string modelName { get; set; }

        [Name("IP")]
        [DisplayName("IP")]
        public string ip { get; set; }

        [Name("Version")]
        [DisplayName("Version")]
        public string version { get; set; }

        /// <summary>
        /// DeviceStats has no CSV header attributes; SqlSugar stores it as JSON when it is
        /// persisted through SqlSugar.
        /// </summary>
        [SugarColumn(IsJson = true)]
        public Meltalix.Shared.Data.Dto.DeviceExtendInfo DeviceStats { get; set; }

        /// <summary>
        /// Filled from nVRInfoHistory.isOnline, and it gates every statistic the constructor fills
        /// in.
        /// </summary>
        [Name("NVR Status")]
        [DisplayName("NVR Status")]
        [BooleanTrueValues("ONLINE")]
        [BooleanFalseValues("OFFLINE")]
        public bool nvrOnline { get; set; }

        [Name("CPU usage")]
        [DisplayName("CPU usage")]
        [Display(Name = "CPU usage")]
        public string cpuUsage { get; set; }

        [Name("Memory usage")]
        [DisplayName("Memory usage")]
        [Display(Name = "Memory usage")]
        public string ramUsage { get; set; }

        [Name("TCP Sessions")]
        [DisplayName("TCP Sessions")]
        [Display(Name = "TCP Sessions")]
        public string tcpSessions { get; set; }

        [Name("UDP Sessions")]
        [DisplayName("UDP Sessions")]
        [Display(Name = "UDP Sessions")]
        public string udpSessions { get; set; }

        [Name("TCP Upload")]
        [DisplayName("TCP Upload")]
        [Display(Name = "TCP Upload")]
        public string? tcpUpload { get; set; }

        [Name("TCP Download")]
        [DisplayName("TCP Download")]
        [Display(Name = "TCP Download")]
        public string? tcpDownload { get; set; }

        [Name("UDP Upload")]
        [DisplayName("UDP Upload")]
        [Display(Name = "UDP Upload")]
        public string? udpUpload { get; set; }

        [Name("UDP Download")]
        [DisplayName("UDP Download")]
        [Display(Name = "UDP Download")]
        public string? udpDownload { get; set; }

        [Name("Local Password Errors")]
        [DisplayName("Local Password Errors")]
        [Display(Name = "Local Password Errors")]
        public string? localPasswordErrors { get; set; }

        [Name("Web Password Errors")]
        [DisplayName("Web Password Errors")]
        [Display(Name = "Web Password Errors")]
        public string? webPasswordErrors { get; set; }

        [Name("NVR Name")]
        [DisplayName("NVR Name")]
        [Display(Name = "NVR Name")]
        public string? nvrName { get; set; }

        [Name("NVR Firmware Version")]
        [DisplayName("NVR Firmware Version")]
        [Display(Name = "NVR Firmware Version")]
        public string? nvrFirmwareVersion { get; set; }

        [Name("NVR NIC Info")]
        [DisplayName("NVR NIC Info")]
        [Display(Name = "NVR NIC Info")]
        public string? DisplayNvrNicInfo { get; set; }

        [Name("Connected port")]
        [DisplayName("Connected port")]
        [Display(Name = "Connected port")]
        public string? poeStatusports { get; set; }

        /// <summary>
        /// Without a Name attribute, this column's header falls back to the property name under
        /// CsvHelper's default mapping.
        /// </summary>
        public string? sataPorts { get; set; }

        [Name("Disks Status")]
        [DisplayName("Disks Status")]
        [Display(Name = "Disks Status")]
        public string? DisksStatusDisplay { get; set; }

        [Name("Volumes Status")]
        [DisplayName("Volumes Status")]
        [Display(Name = "Volumes Status")]
        public string? VolumesStatusDisplay { get; set; }

        [Name("NVR Last Boot Time")]
        [DisplayName("NVR Last Boot Time")]
        [Display(Name = "NVR Last Boot Time")]
        public string? nvrLastBootTime { get; set; }

        /// <summary>
        /// Divides a byte count by a power of 1024 chosen by a unit code, and unknown codes return
        /// the input unchanged. Example: 1073741824 with "GB" gives 1073741824 / 1024^3 = 1.
        /// </summary>
        public static double ConvertSize(double bytes, string type)
        {
            try
            {
                switch (type)
                {
                    case "BY":
                        return bytes;

                    case "KB":
                        return bytes / 1024;

                    case "MB":
                        return bytes / CalculateSquare(1024);

                    case "GB":
                        return bytes / CalculateCube(1024);

                    default:
                        return bytes;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                return 0;
            }
        }

        /// <summary>
        /// Math.Pow works in double, so 1024 cubed is 1073741824.0 with no int overflow.
        /// </summary>
        public static double CalculateCube(int number)
        {
            return Math.Pow(number, 3);
        }

        public static double CalculateSquare(int number)
        {
            return Math.Pow(number, 2);
        }

        /// <summary>
        /// nVRInfoHistory must be non-null, because it is read before any check, and its respStats
        /// must be non-null whenever isOnline is true.
        /// </summary>
        public NVRHistoryCSVData(DeviceHistory deviceHistory)
        {
            this.CreatedAt = deviceHistory.CreatedAt;

            this.connected = deviceHistory.connected;

            this.name = deviceHistory.name;

            this.modelName = deviceHistory.modelName;

            this.ip = deviceHistory.ip;

            this.version = deviceHistory.version;

            this.DeviceStats = deviceHistory.DeviceStats;

            this.nvrOnline = deviceHistory.nVRInfoHistory.isOnline;

            // Placeholders: counts and text default to "0" and traffic figures to "NaN". They stay
            // in the row when the NVR is offline or a stats block is missing.
            this.cpuUsage = "0";
            this.ramUsage = "0";

            this.tcpSessions = "0";
            this.udpSessions = "0";

            this.tcpUpload = "NaN";
            this.tcpDownload = "NaN";
            this.udpUpload = "NaN";
            this.udpDownload = "NaN";

            this.localPasswordErrors = "0";
            this.webPasswordErrors = "0";

            this.nvrName = "0";
            this.nvrFirmwareVersion = "0";
            this.DisplayNvrNicInfo = "0";
            this.poeStatusports = "0";

            this.sataPorts = "0";
            this.DisksStatusDisplay = "0";
            this.VolumesStatusDisplay = "0";

            this.nvrLastBootTime = "0";

            // Each block below is checked on its own, so a partial response fills only the columns
            // it covers.
            if (nvrOnline)
            {
                if (deviceHistory.nVRInfoHistory.respStats.cpuUsage != null)
                {
                    // The usage percentage is rounded to two decimals, e.g. 37.456 becomes
                    // "37.46".
                    this.cpuUsage = $"{Math.Round(deviceHistory.nVRInfoHistory.respStats.cpuUsage?.usagePercentage ?? 0, 2)}";
                }

                if (deviceHistory.nVRInfoHistory.respStats.memoryUsage != null)
                {
                    // Used and total bytes are both converted to GB and rounded, e.g. 8589934592
                    // used of 17179869184 total gives "8 GB / 16 GB".
                    this.ramUsage = $"{Math.Round(ConvertSize(deviceHistory.nVRInfoHistory.respStats.memoryUsage?.used ?? 0, "GB"), 2)} GB / {Math.Round(ConvertSize(deviceHistory.nVRInfoHistory.respStats.memoryUsage?.total ?? 0, "GB"), 2)} GB";
                }

                if (deviceHistory.nVRInfoHistory.respStats.cyberSecurity != null)
                {
                    // When cyberSecurity is present, all eight counters replace their
                    // placeholders, including the NaN traffic defaults.
                    this.tcpSessions = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.tcpSessions.ToString();
                    this.udpSessions = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.udpSessions.ToString();

                    this.tcpUpload = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.tcpUpload.ToString();
                    this.tcpDownload = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.tcpDownload.ToString();
                    this.udpUpload = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.udpUpload.ToString();
                    this.udpDownload = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.udpDownload.ToString();

                    this.localPasswordErrors = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.localPasswordErrors.ToString();
                    this.webPasswordErrors = deviceHistory.nVRInfoHistory.respStats.cyberSecurity?.webPasswordErrors.ToString();
                }

                if (deviceHistory.nVRInfoHistory.respStats.nvrInfo != null)
                {
                    this.nvrName = deviceHistory.nVRInfoHistory.respStats.nvrInfo?.nvrName;
                    this.nvrFirmwareVersion = deviceHistory.nVRInfoHistory.respStats.nvrInfo?.nvrFirmwareVersion;
                    // HTML line-break tags are swapped for the platform newline, so the CSV cell
                    // holds real line breaks instead of markup. DisplayNvrNicInfo must be non-null
                    // here.
                    this.DisplayNvrNicInfo = deviceHistory.nVRInfoHistory.respStats.nvrInfo?.DisplayNvrNicInfo.Replace("<br />", Environment.NewLine);

                    // The boot time arrives as Unix seconds, and DateTimeOffset.DateTime gives its
                    // UTC clock time, e.g. 0 is midnight on 1970-01-01. It is then formatted with
                    // the same pattern as the Time column.
                    this.nvrLastBootTime = DateTimeOffset.FromUnixTimeSeconds(deviceHistory.nVRInfoHistory.respStats.nvrInfo.nvrLastBootTime).DateTime.ToString("yyyy/MM/dd HH:mm:ss");
                }

                if (deviceHistory.nVRInfoHistory.respStats.poeStatus != null)
                {
                    // Connected port holds the number of entries in the PoE ports list, not port
                    // names; ports must be non-null.
                    this.poeStatusports = deviceHistory.nVRInfoHistory.respStats.poeStatus?.ports.Count.ToString();
                }

                if (deviceHistory.nVRInfoHistory.respStats.storage != null)
                {
                    // sataPorts is stored through ToString, while the disk and volume columns take
                    // the storage block's display strings as they are.
                    this.sataPorts = deviceHistory.nVRInfoHistory.respStats.storage?.sataPorts.ToString();

                    this.DisksStatusDisplay = deviceHistory.nVRInfoHistory.respStats.storage?.DisksStatusDisplay;
                    this.VolumesStatusDisplay = deviceHistory.nVRInfoHistory.respStats.storage?.VolumesStatusDisplay;
                }
            }
        }
    }
}
