/*
 * Model of one physical disk and its S.M.A.R.T. readings, with a derived overall health. The
 * health rule looks only at smartList and at the disk's own IsOK flag; entries that sit in
 * Attributes but not in smartList never affect it.
 */
using System.ComponentModel;

namespace HealthMonitor.LocalStorage.Models
{
    /// <summary>
    /// One physical disk with its S.M.A.R.T. attributes; Attributes starts with every attribute the
    /// readers know, and smartList holds those that received data.
    /// </summary>
    public class HDD
    {
        public int Index { get; set; }
        public string DeviceId { get; set; }
        public string InstanceName { get; set; }
        public bool IsOK { get; set; }
        public string Model { get; set; }
        public string Type { get; set; }
        public string Serial { get; set; }
        public string DriverLetter { get; set; }

        [DisplayName("Driver Letters")]
        public List<string> DriverLetters { get; set; } = new List<string>();

        public List<Smart> smartList { get; set; } = new List<Smart>();

        /// <summary>
        /// Each key equals the attribute ID passed to its Smart; the initializer runs per instance,
        /// so two disks never share Smart objects.
        /// </summary>
        public Dictionary<int, Smart> Attributes { get; set; } = new Dictionary<int, Smart>
        {
            { 1, new Smart(1, "Read error rate") },
            { 3, new Smart(3, "Spin-Up time") },
            { 4, new Smart(4, "Start/Stop count") },
            { 5, new Smart(5, "Reallocated sector count") },
            { 7, new Smart(7, "Seek error rate") },
            { 9, new Smart(9, "Power-on hours") },
            { 10, new Smart(10, "Spinup retry count") },
            { 11, new Smart(11, "Recalibration retries") },
            { 12, new Smart(12, "Power cycle count") },
            { 183, new Smart(183, "SATA downshift error count") },
            { 184, new Smart(184, "End-to-End error") },
            { 187, new Smart(187, "Reported Uncorrectable Errors") },
            { 188, new Smart(188, "Command Timeout") },
            { 190, new Smart(190, "Airflow Temperature") },
            { 192, new Smart(192, "Power-off retract count") },
            { 193, new Smart(193, "Load Cycle Count") },
            { 194, new Smart(194, "Temperature") },
            { 196, new Smart(196, "Reallocation count") },
            { 197, new Smart(197, "Current pending sector count") },
            { 198, new Smart(198, "Offline scan uncorrectable count") },
            { 199, new Smart(199, "UltraDMA CRC error count") },
            { 200, new Smart(200, "Multi-Zone Error Rate") },
        };

        /// <summary>
        /// Critical when the disk predicts a failure or an attribute is unhealthy, Warning when an
        /// attribute warns, else Healthy.
        /// </summary>
        public HealthStatus healthStatus
        {
            get
            {
                // Checked first, so one Unhealthy attribute outranks any number of warnings.
                // Example: IsOK true with one Warning and one Unhealthy entry gives Critical; IsOK
                // true with only Healthy entries, or an empty smartList, gives Healthy; IsOK false
                // gives Critical whatever the list holds.
                if (!IsOK || smartList.Any(x => x.healthStatus == HealthStatus.Unhealthy))
                    return HealthStatus.Critical;
                if (smartList.Any(x => x.healthStatus == HealthStatus.Warning))
                    return HealthStatus.Warning;
                return HealthStatus.Healthy;
            }
        }
    }
}
