// Stand-in for the LibreHardwareMonitorLib package (not served here): the Computer, IHardware and
// ISensor members that PerformanceService.GetCPUTempaturate uses. It opens no hardware, so a
// Computer lists no hardware and no sensors.
namespace LibreHardwareMonitor.Hardware;

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }

    public void Close() { }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

// Only printed by the caller; no member is named.
public enum HardwareType { }

public enum SensorType { }
