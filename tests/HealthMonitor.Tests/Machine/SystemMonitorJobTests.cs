using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Shared.Dto.SystemInfo;
using HealthMonitor.Shared.Job;
using HealthMonitor.Shared.Service;
using HealthMonitor.Tests.Storage;
using HealthMonitor.Tests.VSS;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace HealthMonitor.Tests.Machine;

/// <summary>
/// xUnit runs tests of one collection one after another, so the spinning threads of Busy never
/// overlap another test of the "Machine" collection.
/// </summary>
[Collection("Machine")]
public class SystemMonitorJobTests
{
    [Fact]
    public async Task TwoRuns_StoreCpuAndSmartRows_AndMailTheCpuAlertOnce()
    {
        await using var vss = await VssStandIn.StartAsync();
        using var host = new StorageHost(configure: services => services.AddHttpClient()
                .AddSingleton<IPerformanceService, PerformanceService>()
                .AddSingleton<IVSSService, VSSService>()
                .AddScoped<IStatusService, StatusService>(),
            settings: new Dictionary<string, string>
            {
                ["VMS:port"] = vss.Port.ToString(), ["VMS:UserName"] = "hm", ["VMS:Ticket"] = "cLNY5LS3x+aeElFE3ffREA=="
            });
        // Only the CPU flag is turned on, so the single expected mail can only come from the CPU
        // check.
        await host.Get<ISettingRepository>().UpdateNotifySetting(new NotifySetting { Sender = "hm@example.com", Recipient = "ops@example.com", CPUStatus = true });
        var performance = host.Get<IPerformanceService>();
        // Four earlier minutes of overload; the job's own sample completes the window.
        foreach (var value in new[] { 99.1, 99.2, 99.3, 99.4 })
        {
            performance.insertCPUStatusHistory(new CPUStatus { Name = "CPU", Value = value }, 5, 90);
        }
        var job = new SystemMonitorJob(NullLogger<SystemMonitorJob>.Instance, host.Provider, host.Configuration);
        var mails = Path.GetDirectoryName(vss.DataFile)!;

        // Busy runs before each Execute so that the job's own CPU sample is taken under load and
        // completes the overloaded window.
        await Busy(performance.GetCPUStatus);
        await job.Execute(null);
        // After the first run there is exactly one mail, and it is the CPU alert.
        Assert.Single(Directory.GetFiles(mails, "*.eml"));
        Assert.Contains("CPU usage alert", File.ReadAllText(Directory.GetFiles(mails, "*.eml")[0]));

        await Busy(performance.GetCPUStatus);
        await job.Execute(null);
        // Still a single file after the second run, although the load is the same: the alert is
        // not mailed again.
        Assert.Single(Directory.GetFiles(mails, "*.eml"));

        var repository = host.Get<ISystemInfoHistoryRepository>();
        // A null end leaves the range open. The five-minute window covers both runs, so two rows
        // are expected, one per run.
        var cpuRows = await repository.GetSystemInfoHistoriesByTimeRange(SystemInfoType.CPU, DateTime.Now.AddMinutes(-5), null);
        Assert.Equal(2, cpuRows.Count);
        Assert.All(cpuRows, x => Assert.EndsWith("%", x.Value));
        var disks = await performance.GetLocalHDDSMARTInfoLists();
        var smartRows = await repository.GetSystemInfoHistoriesByTimeRange(SystemInfoType.SMART, DateTime.Now.AddMinutes(-5), null);
        // Each run stores one SMART row per disk. With three disks reported, for example, 2 × 3 =
        // 6 rows are expected.
        Assert.Equal(2 * disks.Count, smartRows.Count);
        Assert.All(smartRows, x => Assert.Contains(x.hddContent.Model, disks.Select(d => d.Model)));
    }

    // Keeps every core busy while the CPU reading is taken, as a real overload would.
    private static async Task Busy(Func<Task<CPUStatus>> read)
    {
        var stop = false;
        // The threads spin on a captured local read through Volatile.Read, so they see the write
        // made once the readings are done.
        var threads = Enumerable.Range(0, Environment.ProcessorCount).Select(_ => new Thread(() => { while (!Volatile.Read(ref stop)) { } })).ToList();
        threads.ForEach(x => x.Start());
        // Two readings a second apart, both taken while every core spins.
        await read();
        await Task.Delay(1000);
        await read();
        Volatile.Write(ref stop, true);
        // Join waits for every thread to leave its loop, so no load is left running after Busy
        // returns.
        threads.ForEach(x => x.Join());
    }
}
