/*
 * Processor name, usage value and update time; labels repeat in Display and DisplayName so both
 * attribute readers show the same caption.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Shared.Dto.SystemInfo;

public class CPUStatus {

    public string Name { get; set; }

    [Display(Name = "CPU usage")]
    [DisplayName("CPU usage")]
    public double Value { get; set; }

    [Display(Name = "Last Updated")]
    [DisplayName("Last Updated")]
    public DateTime UpdateTime { get; set; }

}
