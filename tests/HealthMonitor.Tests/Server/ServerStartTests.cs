/*
 * Boots the web app on a real Kestrel socket at a free port, with its VMS settings pointed at a
 * VssStandIn instance. It then reads the home page and three other pages over HTTP and resolves
 * each project service from a scope. Last, it checks that Quartz holds seven jobs with triggers.
 * The service collection is captured while the host is built, so it can be walked once the server
 * is up.
 */
using HealthMonitor.Server.Components;
using HealthMonitor.Tests.Shared;
using HealthMonitor.Tests.VSS;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quartz;

namespace HealthMonitor.Tests.Server;

/// <summary>
/// xUnit runs tests that share the "Machine" collection one at a time, never in parallel with each
/// other.
/// </summary>
[Collection("Machine")]
public class ServerStartTests
{
    [Fact]
    public async Task Program_StartsOnAFreePort_ServesThePages_ResolvesItsServices_AndSchedulesTheJobs()
    {
        await using var vss = await VssStandIn.StartAsync();
        var port = SMTPHelperTests.FreePort();
        // The ConfigureServices callback fills this while StartServer builds the host, so it is
        // only read after the server has started.
        IServiceCollection registered = null;
        // The in-memory settings put the server on the free port and point VMS at VssStandIn's
        // port with the account it accepts.
        var factory = new WebApplicationFactory<App>().WithWebHostBuilder(builder => builder
            .ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Server:Port"] = port.ToString(), ["VMS:port"] = vss.Port.ToString(), ["VMS:UserName"] = "hm", ["VMS:Ticket"] = "cLNY5LS3x+aeElFE3ffREA=="
            }))
            .ConfigureServices(services => registered = services));
        // UseKestrel makes the factory listen on a real socket, so the plain HttpClient below
        // reaches the app at the configured port.
        factory.UseKestrel();
        factory.StartServer();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            var home = await client.GetStringAsync("/");
            Assert.Contains("PoE Switch List", home);
            Assert.Contains("System Information", home);
            Assert.Contains(Environment.MachineName, home);
            // "Local VSS" is the root name in VssStandIn's data, so this shows the home page read
            // the VSS server.
            Assert.Contains("Local VSS", home);
            foreach (var page in new[] { "/Report/Explore", "/Setting", "/PoESwitchList" })
            {
                Assert.True((await client.GetAsync(page)).IsSuccessStatusCode, page);
            }

            using var scope = factory.Services.CreateScope();
            // Open generic registrations are skipped because GetService cannot resolve a type
            // definition. The filter keeps services whose namespace root is one of the two project
            // roots, and the scope lets scoped services resolve too.
            foreach (var service in registered.Where(x => !x.ServiceType.IsGenericTypeDefinition && x.ServiceType.Namespace!.Split('.')[0] is "HealthMonitor" or "Meltalix"))
            {
                Assert.NotNull(scope.ServiceProvider.GetService(service.ServiceType));
            }

            var scheduler = await factory.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
            var jobs = await scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<JobKey>.AnyGroup());
            // Seven jobs are expected across all groups, and each must have at least one trigger.
            Assert.Equal(7, jobs.Count);
            Assert.All(jobs, job => Assert.NotEmpty(scheduler.GetTriggersOfJob(job).Result));
        }
        finally
        {
            try
            {
                await factory.DisposeAsync();
            }
            catch (ObjectDisposedException)
            {
                // The test host may dispose the services before a hosted service's StopAsync runs.
            }
        }
    }
}
