/*
 * Sends mail through SMTPHelper to an SmtpSink on a free loopback port and reads the stored
 * messages back. A default server with nothing listening ahead of the sink makes the helper move
 * to the next server. FreePort is also used by other tests to pick ports.
 */
using System.Net;
using System.Net.Sockets;
using HealthMonitor.StandIn;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.Tests.Shared;

public class SMTPHelperTests
{
    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port. The port is read back and released so
    /// the caller can bind it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task SendMail_DeliversToListener_AndFailsOverDeadServer()
    {
        var sink = new SmtpSink(FreePort(), Directory.CreateTempSubdirectory().FullName);
        sink.Start();
        try
        {
            // Nothing listens on the default server's port, so the send only succeeds if the
            // helper goes on to the second server, the sink.
            var servers = new List<SMTPServer>
            {
                new() { ip = "127.0.0.1", port = FreePort(), isDefault = true },
                new() { ip = "127.0.0.1", port = sink.Port }
            };
            Assert.True(SMTPHelper.SendMail(servers, new List<string> { "a@example.com;b@example.com" }, new List<string>(),
                "hm@example.com", "CPU alert", "<b>CPU 95%</b>"));
            var mail = Assert.Single(sink.Mails);
            Assert.Contains("Subject: CPU alert", mail);
            Assert.Contains("b@example.com", mail);

            var attachment = Path.GetTempFileName();
            await File.WriteAllTextAsync(attachment, "Time,Value");
            // The attachment path goes through the same server list, so the sink now holds two
            // mails.
            Assert.True(await SMTPHelper.SendMailWithAttachment(servers, new List<string> { "a@example.com" }, new List<string>(),
                "hm@example.com", "Report", "see file", attachment));
            Assert.Equal(2, sink.Mails.Count());
        }
        finally
        {
            sink.Stop();
        }
    }

    [Fact]
    public void SendMail_ReturnsFalse_WhenNoServerTakesIt()
    {
        // A lone dead server and an empty list must both give false rather than throw.
        Assert.False(SMTPHelper.SendMail(new List<SMTPServer> { new() { ip = "127.0.0.1", port = FreePort() } },
            new List<string> { "a@example.com" }, new List<string>(), "hm@example.com", "s", "b"));
        Assert.False(SMTPHelper.SendMail(new List<SMTPServer>(), new List<string> { "a@example.com" }, new List<string>(), "hm@example.com", "s", "b"));
    }
}
