/*
 * Memory snapshot in which six counters match the six columns WMIQuery.OperatingSystem_Memory
 * selects from Win32_OperatingSystem, plus used memory, update time, and usage kept both as
 * display text and as a double. Labelled properties repeat their caption in Display and
 * DisplayName.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Shared.Dto.SystemInfo;

public class MemoryStatus {

    public ulong FreePhysicalMemory { get; set; }
    public ulong FreeSpaceInPagingFiles { get; set; }
    public ulong FreeVirtualMemory { get; set; }

    public ulong MaxProcessMemorySize { get; set; }
    public ulong TotalVirtualMemorySize { get; set; }

    [Display(Name = "Memory used")]
    [DisplayName("Memory used")]
    public ulong UsedMemory { get; set; }

    [Display(Name = "Total Memory")]
    [DisplayName("Total Memory")]
    public ulong TotalVisibleMemorySize { get; set; }
    public DateTime UpdateTime { get; set; }

    [Display(Name = "Memory usage")]
    [DisplayName("Memory usage")]
    public string UsagePercent { get; set; }

    public double UsagePercentValue { get; set; }
}
