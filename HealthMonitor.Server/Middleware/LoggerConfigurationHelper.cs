/*
 * Registers Serilog as the host's logger, starting from the application configuration and adding a
 * console sink plus one folder per day under the given path. Minimum levels depend on the hosting
 * environment, and Microsoft sources are held to warnings.
 */
using Serilog;
namespace HealthMonitor.Server.Middleware
{
    public static class LoggerConfigurationHelper
    {

        private const string LogTemplate = "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
        public static void ConfigureLogger(WebApplicationBuilder builder, string path)
        {
            // writeToProviders false keeps events from other registered logging providers, and
            // preserveStaticLogger false makes this logger the static Log.Logger as well.
            builder.Host.UseSerilog((context, config) =>
            {
                // 使用默認Json取得日誌配置
                config.ReadFrom.Configuration(context.Configuration);

                config.Enrich.WithThreadId()
                      .WriteTo
                      .Console(outputTemplate: LogTemplate)
                      .WriteTo.Map(le => new DateTime(le.Timestamp.Year, le.Timestamp.Month, le.Timestamp.Day),
                          (day, wt) => wt.File($"{path}/{day:yyyy-MM-dd}/Log_.log",
                                              outputTemplate: LogTemplate,
                                              fileSizeLimitBytes: 1_073_741_824,
                                              rollingInterval: RollingInterval.Day,
                                              shared: true,
                                              rollOnFileSizeLimit: false),
                          sinkMapCountLimit: 1);

                if (context.HostingEnvironment.IsProduction())
                {
                    config.MinimumLevel.Override("Default", Serilog.Events.LogEventLevel.Information);
                }
                else
                {
                    config.MinimumLevel.Override("Default", Serilog.Events.LogEventLevel.Debug);
                }
                config.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning);
                config.MinimumLevel.Override("Microsoft.AspNetCore.Hosting.Diagnostics", Serilog.Events.LogEventLevel.Warning);
                // Serilog uses the longest matching source prefix, so lifetime messages still
                // appear at Information despite the Microsoft override.
                config.MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information);

            }, writeToProviders: false, preserveStaticLogger: false);
        }

    }

    internal class ThreadIdEnricher : Serilog.Core.ILogEventEnricher
    {
        public void Enrich(Serilog.Events.LogEvent logEvent, Serilog.Core.ILogEventPropertyFactory propertyFactory)
        {

        }
    }
}
