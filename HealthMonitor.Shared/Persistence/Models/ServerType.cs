/*
 * Implicit values 0 to 3 follow declaration order; reordering renumbers them.
 */
namespace HealthMonitor.Shared.Persistence.Models;

public enum ServerType
{
    Devicemanager,
    LinuxNvr,
    Vss,
    WindowsNvr,
}
