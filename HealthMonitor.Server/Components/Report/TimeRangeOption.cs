
/*
 * Pairs a TimeRange value with display text; the label starts empty rather than null.
 */
namespace HealthMonitor.Server.Components.Report
{
    public class TimeRangeOption
    {
        public TimeRange Value { get; set; }
        public string Label { get; set; } = "";
    }
}
