// Stand-in for the local desktop process that IPCServerService (HealthMonitor.Core) writes notices to: a
// listener on the named pipe StandIn:PipeName (healthmonitor\vss, or healthmonitor\devicemanager;
// on Linux the Unix socket CoreFxPipe_<name> in the temp folder). It prints each notice line. Off
// unless StandIn:PipeName is set, because the pipe name is one per machine.
using System.Collections.Concurrent;
using System.IO.Pipes;

namespace HealthMonitor.StandIn;

public class PipePeer(string pipeName) : BackgroundService
{
    public ConcurrentQueue<string> Lines { get; } = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync();
                return;
            }
            _ = Task.Run(async () =>
            {
                using var reader = new StreamReader(server);
                while (await reader.ReadLineAsync(stoppingToken) is string line)
                {
                    Lines.Enqueue(line);
                    Console.WriteLine($"[pipe] {line}");
                }
                await server.DisposeAsync();
            }, stoppingToken);
        }
    }
}

public static class PipePeerStandIn
{
    public static IServiceCollection AddPipePeer(this IServiceCollection services, IConfiguration config)
    {
        if (!string.IsNullOrEmpty(config["StandIn:PipeName"]))
        {
            services.AddSingleton(new PipePeer(config["StandIn:PipeName"]!));
            services.AddHostedService(sp => sp.GetRequiredService<PipePeer>());
        }
        return services;
    }
}
