// Stand-in program for the hosts these machines lack; every listener is on 127.0.0.1 only.
// Settings (command line or environment): StandIn:Port, StandIn:SmtpPort, StandIn:MailFolder,
// StandIn:VssData, StandIn:VssUser, StandIn:VssPassword, StandIn:PoeData; StandIn:Portal*,
// StandIn:PipeName (PortalApi.cs and the files it names).
namespace HealthMonitor.StandIn;

public static class StandInProgram
{
    public static async Task Main(string[] args)
    {
        await Build(args).RunAsync();
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        builder.WebHost.UseUrls($"http://127.0.0.1:{config["StandIn:Port"] ?? "5090"}");
        var sink = new SmtpSink(int.Parse(config["StandIn:SmtpPort"] ?? "2525"),
            config["StandIn:MailFolder"] ?? Path.Combine(AppContext.BaseDirectory, "mails"));
        builder.Services.AddSingleton(sink);
        builder.Services.AddHostedService<PoeSwitchStandIn>();
        builder.Services.AddPortalStandIns(config);
        var app = builder.Build();
        app.MapPortalStandIns();
        app.Lifetime.ApplicationStarted.Register(sink.Start);
        app.Lifetime.ApplicationStopping.Register(sink.Stop);
        app.MapVssServer();
        app.MapVssPlugin();
        app.MapNvrs();
        return app;
    }
}
