/*
 * Holds one row of the PoE widget's grid: a switch, its latest stored history entry, and the CPU
 * and memory usage parsed from that entry.
 */
using HealthMonitor.LocalStorage.Models;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Server.Components.Device.PoE.Dto
{
    public class PoESwitchDataDto
    {
    }

    public class PoESwitchData
    {
        public Meltalix.Shared.Data.Models.PoESwitch poeSwitch { get; set; }
        /// <summary>
        /// Stays null when the switch has no stored history, and both usage values then keep their
        /// default of 0.
        /// </summary>
        public PoEInfoHistory lastestHistory { get; set; }
        /// <summary>
        /// The widget takes its CPU and memory column titles from these display names through
        /// PageHelper.GetDisplayName.
        /// </summary>
        [Display(Name = "CPU usage")]
        [DisplayName("CPU usage")]
        public double CPUValue { get; set; }
        [Display(Name = "Memory usage")]
        [DisplayName("Memory usage")]
        public double MemoryUsagePercentValue { get; set; }
    }
}
