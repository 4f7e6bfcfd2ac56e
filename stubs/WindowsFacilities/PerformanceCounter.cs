// Stand-in for the System.Diagnostics.PerformanceCounter package, which reads Windows counters only:
// the Processor / % Processor Time counter that HealthMonitor.Shared reads, as the busy share of CPU time between
// two readings of /proc/stat ("_Total" is the cpu line, instance "N" the cpuN line).
namespace System.Diagnostics;

public class PerformanceCounter
{
    private readonly string _line;
    private (long Idle, long Total)? _last;

    public PerformanceCounter(string categoryName, string counterName, string instanceName)
    {
        if (categoryName != "Processor" || counterName != "% Processor Time")
            throw new InvalidOperationException($"The stand-in has no counter {categoryName}\\{counterName}.");
        _line = (instanceName == "_Total" ? "cpu" : "cpu" + instanceName) + " ";
    }

    /// <summary>
    /// Busy percent since the previous call; the first call, or one within a few ticks of the
    /// previous, measures over the next 100 ms instead.
    /// </summary>
    public float NextValue()
    {
        var last = _last ?? Sample();
        var now = Sample();
        if (now.Total - last.Total < 10)
        {
            Thread.Sleep(100);
            now = Sample();
        }
        _last = now;
        return Math.Clamp(100f - 100f * (now.Idle - last.Idle) / (now.Total - last.Total), 0f, 100f);
    }

    // user nice system idle iowait irq softirq steal, in clock ticks; idle time is idle + iowait.
    private (long Idle, long Total) Sample()
    {
        var ticks = File.ReadLines("/proc/stat").First(l => l.StartsWith(_line))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
        return (ticks[3] + ticks[4], ticks.Sum());
    }
}
