/*
 * CsvHelper export record for one CPU sample. The constructor copies the name, value, time and
 * status from a SystemInfoHistory row, and the attributes set the header text and the time format.
 * Name has no Name attribute, so CsvHelper heads its column with the property name.
 */
using CsvHelper.Configuration.Attributes;
using System.ComponentModel;

namespace HealthMonitor.LocalStorage.Models
{
    public class CPUInfoHistory
    {
        [Format("yyyy/MM/dd HH:mm:ss")]
        [DisplayName("Time")]
        [Name("Time")]
        public DateTime CreatedAt { get; set; }

        [DisplayName("Status")]
        [Name("Status")]
        public HealthStatus HealthStatus { get; set; }

        public string? Name { get; set; }

        [DisplayName("CPU usage")]
        [Name("CPU usage")]
        public string? Value { get; set; }

        public CPUInfoHistory(SystemInfoHistory systemInfoHistory)
        {
            Name = systemInfoHistory.Name;
            Value = systemInfoHistory.Value;
            CreatedAt = systemInfoHistory.CreatedAt;
            HealthStatus = systemInfoHistory.HealthStatus;
        }
    }
}
