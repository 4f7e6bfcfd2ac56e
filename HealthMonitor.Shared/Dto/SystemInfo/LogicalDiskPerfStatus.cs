/*
 * Per-volume disk throughput figures keyed by Name: average bytes per read, write and transfer,
 * plus byte rates per second; PhysicalDiskPerfStatus has the same shape.
 */
namespace HealthMonitor.Shared.Dto.SystemInfo;

public class LogicalDiskPerfStatus
{

    public string Name { get; set; }
    public double AvgDiskBytesPerRead { get; set; }
    public double AvgDiskBytesPerTransfer { get; set; }
    public double AvgDiskBytesPerWrite { get; set; }



    //========================Main ========================

    public double DiskBytesPerSec { get; set; }
    public double DiskReadBytesPerSec { get; set; }
    public double DiskWriteBytesPerSec { get; set; }

}
