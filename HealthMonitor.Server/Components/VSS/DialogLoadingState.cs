/*
 * Dialog loading stages in declared order. Initializing is an alias of Initial, and both have the
 * value 0.
 */
namespace HealthMonitor.Server.Components.VSS;

public enum DialogLoadingState
{
    Initial,
    LoadingHeader,
    LoadingContent,
    Ready,
    Initializing = Initial
}
