/*
 * Persisted row of health thresholds. It has CPU, memory and network usage alert and down levels,
 * network session defaults, and a minimal status interval. Any ordering between the alert and down
 * values is not checked here.
 */
using SqlSugar;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HealthMonitor.LocalStorage.Models
{
    [Table("StatusConfiguration")]
    public class StatusConfiguration
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [Key]
        public int Id { get; set; }

        public int CPUAlertThreshold { get; set; }

        public int CPUDownThreshold { get; set; }

        public int MemoryAlertThreshold { get; set; }
        
        public int MemoryDownThreshold { get; set; }

        public int NetWorkUsageAlertThreshold { get; set; }

        public int NetWorkUsageDownThreshold { get; set; }

        public int NetworkSessionDefaultMin { get; set; }

        public int NetworkSessionCameraDefaultThreshold { get; set; }

        public int NetworkSessionServerDefaultThreshold { get; set; }

        /// <summary>
        /// A plain int. The unit is taken only from the name, and its meaning depends on the code
        /// that reads it.
        /// </summary>
        public int MinimalStatusMinutes { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }
}
