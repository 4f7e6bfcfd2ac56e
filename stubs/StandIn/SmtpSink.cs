// Stand-in for the SMTP server that the VSS server lists: accepts every mail on 127.0.0.1 and
// writes each one to a folder as an .eml file.
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace HealthMonitor.StandIn;

public class SmtpSink : MessageStore
{
    private readonly string _folder;
    private readonly CancellationTokenSource _stop = new();

    public SmtpSink(int port, string folder)
    {
        Port = port;
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    public int Port { get; }

    public IEnumerable<string> Mails => Directory.GetFiles(_folder, "*.eml").OrderBy(x => x).Select(File.ReadAllText);

    public void Start()
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port))).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(this);
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
    }

    public void Stop() => _stop.Cancel();

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_folder, $"{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
        await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
        Console.WriteLine($"[smtp] mail to {string.Join(", ", transaction.To)} saved as {path}");
        return SmtpResponse.Ok;
    }
}
