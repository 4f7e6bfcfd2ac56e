/*
 * Wires the program into the dependency container through three extension methods on the host's
 * service collection. The first registers the domain services, the second adds MudBlazor's
 * services, and the third adds the hosted background services and the Quartz scheduler with its
 * jobs. The Quartz options are filled from IConfigManager only when those options are first built,
 * so two of the job intervals follow the config values read at that moment. Schedule pairs each
 * job with one trigger under the job's class name, and GetHMTheme supplies the theme that
 * ThemeService hands out as the dark one.
 */
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Core.Proxy;
using HealthMonitor.Core.Services;
using HealthMonitor.Core.SignalR;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Job;
using HealthMonitor.Server.Services;
using HealthMonitor.Server.Services.Host;
using HealthMonitor.Shared.Job;
using HealthMonitor.Shared.Service;
using Meltalix.Shared.Data.Service;
using Meltalix.Shared.ServiceAPILib.Services;
using MudBlazor;
using MudBlazor.Services;
using Quartz;

namespace HealthMonitor.Server.DependencyInjection
{
    /// <summary>
    /// Registers the program's services, the Blazor side, the hosted services and the Quartz jobs,
    /// and holds the program's theme.
    /// </summary>
    public static class HealthMonitorModule
    {
        public static IServiceCollection AddHealthMonitorServices(this IServiceCollection services)
        {
            // Singletons: the hosted services hold them, they keep state between calls, or pages
            // listen to their events.
            services.AddSingleton<IConfigManager, ConfigManager>();
            services.AddSingleton<IVSSService, VSSService>();
            services.AddSingleton<IVSSPluginService, VSSPluginService>();
            services.AddSingleton<INVRService, NVRService>();
            // Registers a named HttpClient under PoEService.HttpClientName. Its primary handler
            // neither sends nor stores cookies, so a cookie from one response is not carried into
            // later requests that share the pooled handler.
            services.AddHttpClient(PoEService.HttpClientName)
                .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { UseCookies = false });
            services.AddSingleton<IPoEService, PoEService>();
            services.AddSingleton<IPerformanceService, PerformanceService>();
            services.AddSingleton<IDeviceConnectionStateService, DeviceConnectionStateService>();
            services.AddSingleton<IStoreService, StoreService>();
            services.AddSingleton<IHMAgentService, HMAgentService>();
            services.AddSingleton<IAgentStatusService, AgentStatusService>();
            services.AddSingleton<IFrpClientManager, FrpClientManager>();
            services.AddSingleton<IIPCServerService, IPCServerService>();

            // Scoped services get one instance per DI scope. They may depend on the singletons
            // above, but a singleton that took one of these would keep a single scoped instance
            // for the life of the program.
            services.AddScoped<IHMCService, HMCService>();
            services.AddScoped<IStatusService, StatusService>();
            services.AddScoped<IReportService, ReportService>();
            services.AddScoped<IAgentReportService, AgentReportService>();
            services.AddScoped<IDailyReportEmailService, DailyReportEmailService>();
            services.AddScoped<INotifyService, NotifyService>();
            services.AddScoped<IUIService, UIService>();
            services.AddScoped<ILayoutStateService, LayoutStateService>();
            services.AddScoped<ICameraIconService, CameraIconService>();
            return services;
        }

        /// <summary>
        /// Adds the services that MudBlazor components resolve from the container, such as dialogs
        /// and snackbars.
        /// </summary>
        public static IServiceCollection AddBlazorSetup(this IServiceCollection services)
        {
            services.AddMudServices();
            return services;
        }

        /// <summary>
        /// Needs AddHealthMonitorServices to have run first, because the Quartz option callback
        /// below resolves the IConfigManager registered there.
        /// </summary>
        public static IServiceCollection AddSetup(this IServiceCollection services)
        {
            services.AddHostedService<VSSHostedService>();
            services.AddHostedService<VSSPLGHostedService>();
            services.AddHostedService<SignalRClientService>();

            services.AddQuartz();
            // With WaitForJobsToComplete set, host shutdown waits for running jobs to finish
            // instead of leaving them mid-run.
            services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
            // Configure<IConfigManager> defers this callback until QuartzOptions is first built
            // and passes in the registered config singleton. The refresh intervals are read once
            // at that point, not on every firing.
            services.AddOptions<QuartzOptions>().Configure<IConfigManager>((quartz, config) =>
            {
                Schedule<SystemMonitorJob>(quartz, t => t.WithSimpleSchedule(s => s.WithIntervalInMinutes(1).RepeatForever()));
                // With no setting in config this fires every 5 seconds, and the NVR and PoE jobs
                // below fire every 60 seconds, the defaults in ConfigManager.
                Schedule<SystemOverviewJob>(quartz, t => t.WithSimpleSchedule(s => s.WithIntervalInSeconds(config.OverviewRefreshRateSec).RepeatForever()));
                Schedule<NotifyEventJob>(quartz, t => t.WithSimpleSchedule(s => s.WithIntervalInMinutes(1).RepeatForever()));
                Schedule<NVRDeviceMonitorJob>(quartz, t => t.WithSimpleSchedule(s => s.WithIntervalInSeconds(config.APIRefreshRateSec).RepeatForever()));
                Schedule<PoEDeviceMonitorJob>(quartz, t => t.WithSimpleSchedule(s => s.WithIntervalInSeconds(config.APIRefreshRateSec).RepeatForever()));
                // On the hour, so each hour the settings name is met once.
                Schedule<DailyReportJob>(quartz, t => t.WithCronSchedule("0 0 * * * ?"));
                // StartNow in Schedule makes this run once at startup and then every 24 hours
                // counted from that start, not at a fixed clock time.
                Schedule<DataCleanerJob>(quartz, t => t.WithSimpleSchedule(s => s.WithIntervalInHours(24).RepeatForever()));
            });
            return services;
        }

        /// <summary>
        /// Registers job T and its trigger under the same name, typeof(T).Name, and links the
        /// trigger to the job by that key. The trigger gets its identity and StartNow first, and
        /// then the caller's schedule is applied on top.
        /// </summary>
        private static void Schedule<T>(QuartzOptions quartz, Action<TriggerBuilder> trigger) where T : IJob
        {
            var key = new JobKey(typeof(T).Name);
            quartz.AddJob<T>(job => job.WithIdentity(key));
            quartz.AddTrigger(t =>
            {
                // StartNow sets the trigger's start time to the current moment. A simple schedule
                // fires at once, and the cron trigger fires at its first matching time after that.
                t.ForJob(key).WithIdentity(typeof(T).Name).StartNow();
                trigger(t);
            });
        }

        /// <summary>
        /// Returns a new default MudTheme on each call; ThemeService returns it as the dark theme.
        /// </summary>
        public static MudTheme GetHMTheme()
        {
            return new MudTheme();
        }
    }
}
