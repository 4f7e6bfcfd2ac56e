/*
 * Four named report time spans, plus a Custom option.
 */
namespace HealthMonitor.Server.Components.Report;

public enum TimeRange
{
    LastHour,
    Last24Hours,
    Last7Days,
    Last30Days,
    Custom
}
