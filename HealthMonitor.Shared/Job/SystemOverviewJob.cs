/*
 * Quartz job that, on each run, opens a DI scope, resolves IPerformanceService from it, and awaits
 * CPU, memory and network status collection in that order before InvokeSystemRequestRefreshAsync.
 * Any exception is logged and not rethrown, so Quartz sees every run as successful.
 */
using HealthMonitor.Shared.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;

namespace HealthMonitor.Shared.Job;


public class SystemOverviewJob : IJob
{

    private readonly ILogger<SystemOverviewJob> _logger;
    private readonly IServiceProvider _provider;

    public SystemOverviewJob(
        ILogger<SystemOverviewJob> logger
        , IServiceProvider provider
    ) {
		_logger = logger;
        _provider = provider;
    }

    public async Task Execute(IJobExecutionContext context) {
        using (var scope = _provider.CreateScope()) {
            try {
                var performanceService = scope.ServiceProvider.GetRequiredService<IPerformanceService>();
                await performanceService.GetCPUStatus();
                await performanceService.GetMemoryStatus();
                await performanceService.GetNetworkStatuses();
                // Runs last and only if the three collections succeeded; an exception from any
                // earlier call skips it.
                await performanceService.InvokeSystemRequestRefreshAsync();
            } catch (Exception ex) {
                _logger.LogError(ex, "SystemOverviewJob Execute Exception :" + ex.Message);
            }
        }

    }
}
