namespace HealthMonitor.Tests.Machine;

/// <summary>
/// Tests that read this machine's load, put a smartctl on PATH or start the whole program run alone.
/// </summary>
[CollectionDefinition("Machine", DisableParallelization = true)]
public class MachineCollection
{
}
