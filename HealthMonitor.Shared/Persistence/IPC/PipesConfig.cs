/*
 * Named-pipe names; the doubled backslash compiles to one separator.
 */
namespace HealthMonitor.Shared.Persistence.IPC;

public static class PipesConfig {
    public const string VSS_PIPE_NAME = "healthmonitor\\vss";
    public const string DEVICEMANAGER_PIPE_NAME = "healthmonitor\\devicemanager";
}
