/*
 * Implicit values 0 to 5 follow declaration order; reordering changes them.
 */
namespace HealthMonitor.Shared.Persistence.Models;

public enum DeviceType
{
    Camera,
    FishEye,
    LinuxNvr,
    Ptz,
    Vss,
    WindowsNvr,
}
