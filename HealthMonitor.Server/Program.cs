/*
 * Builds and runs the health-monitoring web host. It picks the content root by whether the process
 * runs as a Windows service, layers an optional config.ini over the default configuration and
 * derives the log folder from it. It then registers services, binds Kestrel to the configured port
 * and sets up the request pipeline before blocking in Run. Configuration has to be loaded before
 * the log path and port are read, and every service has to be registered before Build.
 */
using HealthMonitor.LocalStorage;
using HealthMonitor.Server.Components;
using HealthMonitor.Server.DependencyInjection;
using HealthMonitor.Server.Middleware;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting.WindowsServices;
using MudBlazor.Services;
using Quartz;
using Quartz.Impl;
using System.Net;
using System.Text.Encodings.Web;
using HealthMonitor.Server.Services;

internal class Program
{
    static void Main(string[] args)
    {
        try
        {


            // As a service, the working directory is not the program's folder, so the base
            // directory is used to find config.ini and static files; null keeps the builder's
            // default.
            var contentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null;
            WebApplicationOptions options = new WebApplicationOptions()
            {
                ContentRootPath = contentRootPath,
                Args = args
            };

            var builder = WebApplication.CreateBuilder(options);
            // The packages' files (MudBlazor's css and js) are served from the build output in
            // every environment, as dotnet run starts the program.
            builder.WebHost.UseStaticWebAssets();

            // Added after the builder's default sources, so its keys override the same keys from
            // them; the values read once below do not pick up later edits.
            builder.Configuration.AddIniFile("config.ini", optional: true, reloadOnChange: true);

            string _logPath = builder.Configuration.GetValue<string>("Server:LogPath");
            // Server:LogPath set to D:\Logs gives D:\Logs\Health Monitoring; unset or empty gives
            // a Logs folder beside the executable.
            if (string.IsNullOrEmpty(_logPath))
            {
                _logPath = Path.Combine(AppContext.BaseDirectory, "Logs");
            }
            else
            {
                _logPath = Path.Combine(_logPath, "Health Monitoring");
            }
            LoggerConfigurationHelper.ConfigureLogger(builder, _logPath);

            builder.Services.AddHttpClient();

            builder.Services.AddRazorComponents()
                .AddInteractiveServerComponents();

            
            builder.Services.AddLocalContextSetup(builder.Configuration);

		    builder.Services.AddMemoryCache();
            builder.Services.AddHealthMonitorServices();
            builder.Services.AddBlazorSetup();
            builder.Services.AddSetup();
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddScoped<IThemeService, ThemeService>();

            if (WindowsServiceHelpers.IsWindowsService())
            {
                builder.WebHost.ConfigureKestrel((context, options) =>
                {
                    // A missing Server:Port reads as 0, which makes Kestrel bind a dynamically
                    // chosen port; IPAddress.Any accepts connections on every IPv4 interface.
                    options.Listen(IPAddress.Any, builder.Configuration.GetValue<int>("Server:Port"));
                });
            }
            else
            {

                builder.WebHost.ConfigureKestrel((context, options) =>
                {
                    options.Listen(IPAddress.Any, builder.Configuration.GetValue<int>("Server:Port"));
                });
            }

            // This has no effect when the process is not started as a Windows service.
            builder.Host.UseWindowsService();

            var app = builder.Build();

            // Configure the HTTP request pipeline.
            if (!app.Environment.IsDevelopment())
            {
                app.UseExceptionHandler("/Error", createScopeForErrors: true);
                app.UseHsts();
            }

            // Errors thrown further down are logged here and rethrown, so they still reach the
            // pipeline's exception handler. A response that has already started is left
            // half-written.
            app.Use(async (context, next) =>
            {
                try
                {
                    await next();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error in Middleware");
                    throw;
                }
            });

            app.UseHttpsRedirection();
            app.UseStaticFiles();

            app.UseAntiforgery();

            app.MapRazorComponents<App>()
                .AddInteractiveServerRenderMode();

            // Blocks until the host shuts down.
            app.Run();

            
        }
        catch(Exception ex)
        {
            // Startup and binding failures land here; they are logged and then rethrown, so the
            // process still ends with the error.
            Serilog.Log.Error(ex, "Error in Main");
            throw;
        }
    }
}
