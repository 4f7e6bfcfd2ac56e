/*
 * Describes one physical drive: identifiers, interface and media type, model, serial number,
 * partition count, size, a status string and the time the record was gathered.
 */
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Shared.Dto.SystemInfo;

public class PhysicalDiskStatus
{

    public string Caption { get; set; }
    public string DeviceID { get; set; }
    public string InterfaceType { get; set; }
    public string MediaType { get; set; }
    public string Model { get; set; }

    public int Partitions { get; set; }

    public string SerialNumber { get; set; }
    public double Size { get; set; }
    public string Status { get; set; }

    public DateTime UpdateTime { get; set; }
}
