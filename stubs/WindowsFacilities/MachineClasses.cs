// Part of the System.Management stand-in: the rows of each WMI class that HealthMonitor.Shared queries, read from
// this machine (/proc, /sys, /etc, DriveInfo; S.M.A.R.T. from `smartctl -H -A -j` when smartctl is
// installed and the disk answers). Property names and value types are those WMI gives.
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

internal static class MachineClasses
{
    private record Disk(string Name, string DeviceID, string Model, string InterfaceType, string PNPDeviceID, string Serial);

    private static readonly object NetLock = new();
    private static (long At, Dictionary<string, ulong[]> Counters) _netBefore, _netNow;

    /// <summary>
    /// An unknown scope or class throws NotSupportedException here. In WMI, a query for a class
    /// that does not exist fails with a ManagementException. Each row also holds only the
    /// properties set below, far fewer than the WMI class defines. Device IDs are Linux names, such
    /// as /dev/sda or a mount point like /, where WMI gives \\.\PHYSICALDRIVE0 or C:. Network
    /// interfaces are named as in /sys/class/net, not by their adapter description as WMI names
    /// them.
    /// </summary>
    internal static IEnumerable<Dictionary<string, object>> Rows(string scope, string className) =>
        (scope + ":" + className).ToLowerInvariant() switch
        {
            @"root\cimv2:win32_processor" => [Row(("Name", Cpu("model name") ?? Cpu("Hardware")
                ?? $"{Runtime.InteropServices.RuntimeInformation.OSArchitecture} CPU implementer {Cpu("CPU implementer")} part {Cpu("CPU part")}"))],
            @"root\cimv2:win32_operatingsystem" => [OperatingSystem()],
            @"root\cimv2:win32_computersystem" => [Row(("Name", Environment.MachineName),
                ("Manufacturer", Read("/sys/class/dmi/id/sys_vendor")),
                ("Model", Read("/sys/class/dmi/id/product_name") ?? Read("/proc/device-tree/model")))],
            @"root\cimv2:win32_computersystemproduct" => [Row(("UUID", Uuid()))],
            @"root\cimv2:win32_logicaldisk" => DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.CDRom or DriveType.Network)
                .DistinctBy(d => d.Name)
                .Select(d => Row(("Caption", d.Name), ("DeviceID", d.Name), ("Name", d.Name), ("DriveType", (uint)d.DriveType),
                    ("FileSystem", d.DriveFormat), ("FreeSpace", (ulong)d.AvailableFreeSpace), ("Size", (ulong)d.TotalSize))),
            @"root\cimv2:win32_perfformatteddata_tcpip_networkinterface" => NetworkInterfaces(),
            @"root\cimv2:win32_diskdrive" => Disks().Select(d => Row(("DeviceID", d.DeviceID), ("Model", d.Model),
                ("InterfaceType", d.InterfaceType), ("PNPDeviceID", d.PNPDeviceID))),
            @"root\cimv2:win32_physicalmedia" => Disks().Select(d => Row(("Tag", d.DeviceID), ("SerialNumber", d.Serial))),
            @"root\cimv2:win32_diskdrivetodiskpartition" => Disks().SelectMany(d => Partitions(d.Name).Select(p =>
                Row(("Antecedent", ObjectPath("Win32_DiskDrive", d.DeviceID)), ("Dependent", ObjectPath("Win32_DiskPartition", "/dev/" + p))))),
            @"root\cimv2:win32_logicaldisktopartition" => LogicalDiskToPartition(),
            @"root\wmi:msstoragedriver_failurepredictstatus" => Disks().Select(d => Row(("InstanceName", d.PNPDeviceID + "_0"),
                ("PredictFailure", Json(Smart(d.DeviceID), "smart_status", "passed").ValueKind == JsonValueKind.False))),
            @"root\wmi:msstoragedriver_failurepredictdata" => SmartBlocks(thresholds: false),
            @"root\wmi:msstoragedriver_failurepredictthresholds" => SmartBlocks(thresholds: true),
            _ => throw new NotSupportedException($"The stand-in has no class {className} in {scope}."),
        };

    private static Dictionary<string, object> Row(params (string Name, object Value)[] values) =>
        values.ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, object> OperatingSystem()
    {
        var now = DateTime.Now;
        var boot = DateTime.UnixEpoch.AddSeconds(long.Parse(Field("/proc/stat", "btime", ' '))).ToLocalTime();
        ulong memory = Kb("MemTotal"), available = Kb("MemAvailable"), swap = Kb("SwapTotal"), swapFree = Kb("SwapFree");
        var build = Regex.Match(Read("/proc/sys/kernel/version") ?? "", @"^#(\d+)").Groups[1].Value;
        var system = Mounts().LastOrDefault(m => m.Target == "/").Source;
        return Row(("Caption", Field("/etc/os-release", "PRETTY_NAME", '=')), ("Version", Read("/proc/sys/kernel/osrelease")),
            ("BuildNumber", build.Length > 0 ? build : null), ("CSName", Environment.MachineName),
            ("OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
            ("SystemDevice", system), ("BootDevice", Mounts().LastOrDefault(m => m.Target == "/boot").Source ?? system),
            ("CurrentTimeZone", (short)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes),
            ("LocalDateTime", Dmtf(now)), ("LastBootUpTime", Dmtf(boot)),
            ("NumberOfProcesses", (uint)Directory.GetDirectories("/proc").Count(d => uint.TryParse(Path.GetFileName(d), out _))),
            ("MaxNumberOfProcesses", uint.Parse(Read("/proc/sys/kernel/pid_max"))),
            ("TotalVisibleMemorySize", memory), ("FreePhysicalMemory", available),
            ("TotalVirtualMemorySize", memory + swap), ("FreeVirtualMemory", available + swapFree),
            ("SizeStoredInPagingFiles", swap), ("FreeSpaceInPagingFiles", swapFree),
            ("MaxProcessMemorySize", MaxProcessMemoryKb()));
    }

    // The address-space limit of a process: its rlimit, else the size of the user address space.
    private static ulong MaxProcessMemoryKb()
    {
        var limit = File.ReadLines("/proc/self/limits").First(l => l.StartsWith("Max address space"))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)[3];
        if (ulong.TryParse(limit, out var bytes))
            return bytes / 1024;
        var top = File.ReadLines("/proc/self/maps").Where(l => !l.EndsWith("[vsyscall]"))
            .Max(l => Convert.ToUInt64(l.Split('-', ' ')[1], 16));
        return BitOperations.RoundUpToPowerOf2(top) / 1024;
    }

    // WMI's CIM_DATETIME: local time, microseconds and the offset from UTC in minutes.
    private static string Dmtf(DateTime local)
    {
        var offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
        return $"{local:yyyyMMddHHmmss.ffffff}{(offset < 0 ? '-' : '+')}{Math.Abs(offset):000}";
    }

    /// <summary>
    /// Without a DMI product UUID, this falls back to /etc/machine-id, an ID of the installed
    /// system. WMI's UUID comes from the machine's SMBIOS firmware.
    /// </summary>
    private static string Uuid()
    {
        var id = Read("/sys/class/dmi/id/product_uuid") ?? Read("/etc/machine-id");
        return id is null ? null : Guid.Parse(id).ToString().ToUpperInvariant();
    }

    // Per-second rates over the last sampling interval of at least 250 ms, as a performance
    // provider gives them; the first query waits for one interval.
    private static IEnumerable<Dictionary<string, object>> NetworkInterfaces()
    {
        lock (NetLock)
        {
            if (_netNow.Counters is null)
            {
                _netNow = NetSample();
                Thread.Sleep(250);
            }
            if (Stopwatch.GetElapsedTime(_netNow.At).TotalMilliseconds >= 250)
                (_netBefore, _netNow) = (_netNow, NetSample());
            var seconds = Stopwatch.GetElapsedTime(_netBefore.At, _netNow.At).TotalSeconds;
            return _netNow.Counters.Select(n =>
            {
                var before = _netBefore.Counters.GetValueOrDefault(n.Key, n.Value);
                ulong Rate(int i) => n.Value[i] >= before[i] ? (ulong)((n.Value[i] - before[i]) / seconds) : 0;
                var speed = long.TryParse(Read($"/sys/class/net/{n.Key}/speed"), out var mbps) && mbps > 0 ? (ulong)mbps * 1_000_000 : (ulong?)null;
                return Row(("Name", n.Key), ("BytesReceivedPersec", Rate(0)), ("BytesSentPersec", Rate(1)),
                    ("BytesTotalPersec", Rate(0) + Rate(1)), ("PacketsReceivedPersec", Rate(2)), ("PacketsSentPersec", Rate(3)),
                    ("PacketsPersec", Rate(2) + Rate(3)), ("PacketsReceivedErrors", n.Value[4]),
                    ("PacketsOutboundErrors", n.Value[5]), ("PacketsOutboundDiscarded", n.Value[6]), ("CurrentBandwidth", speed));
            }).ToList();
        }
    }

    private static (long, Dictionary<string, ulong[]>) NetSample() => (Stopwatch.GetTimestamp(),
        Directory.GetDirectories("/sys/class/net").ToDictionary(Path.GetFileName, dir =>
            new[] { "rx_bytes", "tx_bytes", "rx_packets", "tx_packets", "rx_errors", "tx_errors", "tx_dropped" }
                .Select(f => ulong.TryParse(Read($"{dir}/statistics/{f}"), out var v) ? v : 0).ToArray()));

    // Whole disks under /sys/block, without loop, RAM, zram, device-mapper, optical and floppy devices.
    private static IEnumerable<Disk> Disks() => Directory.GetDirectories("/sys/block").Select(Path.GetFileName)
        .Where(n => !Regex.IsMatch(n, "^(loop|ram|zram|dm-|sr|fd)"))
        .Select(n => new Disk(n, "/dev/" + n,
            Read($"/sys/block/{n}/device/model") ?? Field($"/sys/block/{n}/device/uevent", "DRIVER", '=') ?? "",
            Path.GetFileName(Link($"/sys/block/{n}/device/subsystem"))?.ToUpperInvariant() ?? "",
            Link($"/sys/block/{n}") ?? $"/sys/block/{n}",
            Read($"/sys/block/{n}/device/serial") ?? Read($"/sys/block/{n}/serial")
                ?? Field($"/run/udev/data/b{Read($"/sys/block/{n}/dev")}", "E:ID_SERIAL_SHORT", '=')));

    // The disk's partitions, or the disk itself when it has none (a file system on the whole disk).
    private static IEnumerable<string> Partitions(string disk)
    {
        var parts = Directory.GetDirectories($"/sys/block/{disk}").Select(Path.GetFileName)
            .Where(p => File.Exists($"/sys/block/{disk}/{p}/partition")).ToList();
        return parts.Count > 0 ? parts : [disk];
    }

    // Each mounted block device, traced through device-mapper layers down to its partitions.
    private static IEnumerable<Dictionary<string, object>> LogicalDiskToPartition() => Mounts()
        .SelectMany(m => Blocks(m.Device).Select(b => (Block: b, m.Target))).Distinct()
        .Select(m => Row(("Antecedent", ObjectPath("Win32_DiskPartition", "/dev/" + m.Block)), ("Dependent", ObjectPath("Win32_LogicalDisk", m.Target))));

    private static IEnumerable<string> Blocks(string name)
    {
        var slaves = $"/sys/class/block/{name}/slaves";
        var below = Directory.Exists(slaves) ? Directory.GetFileSystemEntries(slaves) : [];
        return below.Length > 0 ? below.SelectMany(s => Blocks(Path.GetFileName(s))) : name is null ? [] : [name];
    }

    // /proc/self/mountinfo: the block device by its major:minor number, else by the mount's source.
    private static IEnumerable<(string Device, string Target, string Source)> Mounts() =>
        File.ReadLines("/proc/self/mountinfo").Select(l => l.Split(' ')).Select(f =>
        {
            var source = Unescape(f[Array.IndexOf(f, "-") + 2]);
            var device = Link($"/sys/dev/block/{f[2]}") ?? (source.StartsWith("/dev/") && File.Exists(source) ? Link(source) ?? source : null);
            return (Path.GetFileName(device), Unescape(f[4]), source);
        });

    private static string Link(string path) => Path.Exists(path) ? File.ResolveLinkTarget(path, true)?.FullName : null;

    private static string Unescape(string text) =>
        Regex.Replace(text, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());

    /// <summary>
    /// The DeviceID in these paths is a device path such as /dev/sda1 or a mount target, where WMI
    /// writes values like "Disk #0, Partition #0" for a partition and "C:" for a logical disk.
    /// </summary>
    private static string ObjectPath(string className, string deviceId) =>
        $@"\\{Environment.MachineName}\root\cimv2:{className}.DeviceID=""{deviceId.Replace(@"\", @"\\")}""";

    // VendorSpecific blocks as the storage driver gives them: a 2-byte revision, then 12-byte entries of
    // id, flags (2 bytes), value, worst and 6 raw bytes; or of id and threshold.
    private static IEnumerable<Dictionary<string, object>> SmartBlocks(bool thresholds) => Disks()
        .Select(d => (d, Smart: Smart(d.DeviceID))).Where(d => Json(d.Smart, "ata_smart_attributes", "table").ValueKind == JsonValueKind.Array)
        .Select(d =>
        {
            var block = new byte[512];
            BitConverter.TryWriteBytes(block.AsSpan(0, 2), (ushort)Json(d.Smart, "ata_smart_attributes", "revision").GetInt32());
            var i = 2;
            foreach (var a in Json(d.Smart, "ata_smart_attributes", "table").EnumerateArray().Take(30))
            {
                block[i] = a.GetProperty("id").GetByte();
                if (thresholds)
                    block[i + 1] = a.GetProperty("thresh").GetByte();
                else
                {
                    BitConverter.TryWriteBytes(block.AsSpan(i + 1, 2), Json(a, "flags", "value").GetUInt16());
                    block[i + 3] = a.GetProperty("value").GetByte();
                    block[i + 4] = a.GetProperty("worst").GetByte();
                    BitConverter.GetBytes(Json(a, "raw", "value").GetUInt64()).AsSpan(0, 6).CopyTo(block.AsSpan(i + 5));
                }
                i += 12;
            }
            return Row(("InstanceName", d.d.PNPDeviceID + "_0"), ("VendorSpecific", block));
        });

    private static JsonElement? Smart(string device)
    {
        try
        {
            using var smartctl = Process.Start(new ProcessStartInfo("smartctl", ["-H", "-A", "-j", device]) { RedirectStandardOutput = true });
            var output = smartctl.StandardOutput.ReadToEnd();
            smartctl.WaitForExit();
            return JsonDocument.Parse(output).RootElement;
        }
        catch (Exception e) when (e is ComponentModel.Win32Exception or JsonException)
        {
            return null; // smartctl is not installed, or gave no report
        }
    }

    private static JsonElement Json(JsonElement? element, params string[] path)
    {
        var at = element ?? default;
        foreach (var name in path)
            if (at.ValueKind != JsonValueKind.Object || !at.TryGetProperty(name, out at))
                return default;
        return at;
    }

    private static string Cpu(string key) => Field("/proc/cpuinfo", key, ':');

    private static ulong Kb(string key) => ulong.Parse(Field("/proc/meminfo", key, ':').Split(' ')[0]);

    // The value after the first "key<separator>" line of a file, without quotes.
    private static string Field(string path, string key, char separator) => File.Exists(path)
        ? File.ReadLines(path).Select(l => l.Split(separator, 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim() == key)?[1].Trim().Trim('"')
        : null;

    private static string Read(string path)
    {
        try
        {
            var text = File.ReadAllText(path).Trim('\0', ' ', '\n');
            return text.Length > 0 ? text : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
