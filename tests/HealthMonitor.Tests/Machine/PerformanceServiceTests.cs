/*
 * Checks PerformanceService against this Linux machine's own /proc, /sys, drive and network data.
 * It also checks WMI date parsing and the decoding of SMART attributes printed by a fake smartctl
 * that the test puts first on PATH.
 */
using HealthMonitor.Shared.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace HealthMonitor.Tests.Machine;

[Collection("Machine")]
public class PerformanceServiceTests
{
    private readonly PerformanceService _service = new(NullLogger<PerformanceService>.Instance);

    /// <summary>
    /// Splits the first line starting with key on runs of spaces; for "MemTotal:   16318420 kB"
    /// this gives MemTotal:, 16318420 and kB, so index 1 is the value.
    /// </summary>
    private static string[] Fields(string file, string key) =>
        File.ReadLines(file).First(l => l.StartsWith(key)).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public async Task ReadsThisMachine()
    {
        var cpu = await _service.GetCPUStatus();
        Assert.InRange(cpu.Value, 0, 100);
        Assert.False(string.IsNullOrEmpty(cpu.Name));

        var memory = await _service.GetMemoryStatus();
        // An exact match with MemTotal, which is in kB.
        Assert.Equal(ulong.Parse(Fields("/proc/meminfo", "MemTotal:")[1]), memory.TotalVisibleMemorySize);

        var os = await _service.GetOperatingSystemStatus();
        // btime is the boot time in Unix seconds; the service's value may differ by up to 2 s.
        var boot = DateTimeOffset.FromUnixTimeSeconds(long.Parse(Fields("/proc/stat", "btime")[1])).UtcDateTime;
        Assert.Equal(Environment.MachineName, os.CSName);
        Assert.InRange(os.LastBootUpTime, boot.AddSeconds(-2), boot.AddSeconds(2));
        // Uptime must be at least /proc/uptime minus 5 s and has no upper bound; the invariant
        // culture parses the file's dot decimal.
        Assert.InRange(PerformanceService.GetUpTime().TotalSeconds,
            double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], global::System.Globalization.CultureInfo.InvariantCulture) - 5, double.MaxValue);

        var root = Assert.Single(await _service.GetLogicalDiskStatuses(), x => x.DeviceID == "/");
        Assert.Equal(new DriveInfo("/").TotalSize, root.Size);

        var networks = await _service.GetNetworkStatuses();
        var adapters = global::System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == global::System.Net.NetworkInformation.OperationalStatus.Up && x.NetworkInterfaceType == global::System.Net.NetworkInformation.NetworkInterfaceType.Ethernet);
        // Only adapters that are up and of type Ethernet count, compared as sorted name lists.
        Assert.Equal(adapters.Select(x => x.Name).Order(), networks.Select(x => x.Name).Order());
        // The MAC must be uppercase hex without colons, so 02:42:ac:11:00:02 becomes 0242AC110002.
        Assert.All(networks, x => Assert.Equal(File.ReadAllText($"/sys/class/net/{x.Name}/address").Trim().Replace(":", "").ToUpper(), x.MacAddress));

        Assert.Matches("^[0-9A-Fa-f-]{36}$", await _service.GetMachineUUID());
        // A string of the right shape is still rejected if it contains a run of F digits.
        Assert.DoesNotContain("FFFFFFFF", await _service.GetMachineUUID());
    }

    /// <summary>
    /// The offset is in minutes east of UTC: 12:00 at +480 is 04:00 UTC, and 12:00 at -300 is 17:00
    /// UTC, with .123456 cut to .123 since the comparison is exact.
    /// </summary>
    [Theory]
    [InlineData("20240101120000.000000+480", "2024-01-01T04:00:00")]
    [InlineData("20240101120000.123456-300", "2024-01-01T17:00:00.123")]
    [InlineData("20240101120000+000", "2024-01-01T12:00:00")]
    public void ParseWmiDate_GivesUtc(string wmiDate, string expected)
    {
        var parsed = PerformanceService.ParseWmiDate(wmiDate);
        Assert.Equal(DateTime.Parse(expected), parsed);
        Assert.Equal(DateTimeKind.Utc, parsed.Kind);
        // A string holding only a year must throw FormatException.
        Assert.Throws<FormatException>(() => PerformanceService.ParseWmiDate("2024"));
    }

    [Fact]
    public async Task Smart_AttributesDecodedAndJudgedByThreshold()
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(bin, "smartctl");
        // Attribute 1 has value 40 below threshold 51, attribute 5 has 100 above 10 with raw value
        // 3, and attribute 9 has threshold 0.
        File.WriteAllText(script, """
            #!/bin/sh
            echo '{"smart_status":{"passed":true},"ata_smart_attributes":{"revision":16,"table":[
             {"id":1,"flags":{"value":47},"value":40,"worst":40,"thresh":51,"raw":{"value":0}},
             {"id":5,"flags":{"value":51},"value":100,"worst":99,"thresh":10,"raw":{"value":3}},
             {"id":9,"flags":{"value":50},"value":90,"worst":90,"thresh":0,"raw":{"value":31247}}]}}'
            """);
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending puts the fake ahead of any real smartctl on the machine.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var disk = (await _service.GetHDDSMARTInfoLists()).First();
            Assert.Equal((40, 51, false), (disk.Attributes[1].Current, disk.Attributes[1].Threshold, disk.Attributes[1].IsOK));
            Assert.Equal((99, 3, true), (disk.Attributes[5].Worst, disk.Attributes[5].Data, disk.Attributes[5].IsOK));
            Assert.Equal(31247, disk.Attributes[9].Data);
            Assert.Equal(3, disk.smartList.Count);
            // One failing attribute makes the disk Critical even though smart_status reports
            // passed.
            Assert.Equal(HealthMonitor.LocalStorage.Models.HealthStatus.Critical, disk.healthStatus);
            // Assert.Same requires the local list to return the very object from the first call,
            // not a fresh reading.
            Assert.Same(disk, (await _service.GetLocalHDDSMARTInfoLists()).First());
        }
        finally
        {
            // Restored in finally, so a failed assert does not leave the fake on PATH for later
            // tests.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
