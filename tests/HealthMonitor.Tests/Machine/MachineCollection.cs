namespace HealthMonitor.Tests.Machine;

/// <summary>
/// Tests that read this machine's load or put a smartctl on PATH run alone.
/// </summary>
[CollectionDefinition("Machine", DisableParallelization = true)]
public class MachineCollection
{
}
