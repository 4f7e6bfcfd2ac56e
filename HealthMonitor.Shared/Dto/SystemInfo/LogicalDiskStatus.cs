/*
 * Describes one logical drive: identifiers, file system, System.IO DriveType and volume labels,
 * with sizes as doubles, a used-space figure, a usage percentage kept as text and the time it was
 * gathered.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace HealthMonitor.Shared.Dto.SystemInfo;

public class LogicalDiskStatus
{

    public string Caption { get; set; }
    public string DeviceID { get; set; }
    public string FileSystem { get; set; }
    public DriveType DriveType { get; set; }


    public double FreeSpace { get; set; }
    public double Size { get; set; }
    public double UsedSpace { get; set; }
    public string UsagePercent { get; set; }
    public DateTime UpdateTime { get; set; }

    public string VolumeName { get; set; }
    public string VolumeSerialNumber { get; set; }
}
