/*
 * Sends HTML mail by trying SMTP servers one at a time until one accepts it. Both public entry
 * points funnel into Send; the attachment variant runs it through Task.Run. Address strings are
 * split on ';' and ',' so that one setting can name several people. A failure on one server is
 * swallowed and the next server is tried. False comes back when no server is listed, none accepts,
 * or no To address remains.
 */
using System.Net;
using System.Net.Mail;
using Meltalix.Shared.Data.Data;

namespace Meltalix.Shared.ServiceAPILib.Util;

/// <summary>
/// Sends HTML mail through the SMTP servers the VSS server lists, the default one first; true
/// once one of them has taken the mail.
/// </summary>
public static class SMTPHelper
{
    public static bool SendMail(List<SMTPServer> servers, List<string> to, List<string> cc, string sender, string subject, string html)
    {
        return Send(servers, to, cc, sender, subject, html, null);
    }

    public static Task<bool> SendMailWithAttachment(List<SMTPServer> servers, List<string> to, List<string> cc, string sender, string subject, string html, string path)
    {
        return Task.Run(() => Send(servers, to, cc, sender, subject, html, path));
    }

    private static bool Send(List<SMTPServer> servers, List<string> to, List<string> cc, string sender, string subject, string html, string path)
    {
        // Sorting the bool descending puts isDefault servers first, and the stable sort keeps the
        // list order for the rest. A null list means the loop never runs, so the method returns
        // false.
        foreach (var server in (servers ?? new List<SMTPServer>()).OrderByDescending(x => x.isDefault))
        {
            try
            {
                // The message is rebuilt for each server inside the try. A malformed sender or
                // recipient therefore throws on every server and ends in false.
                using var message = new MailMessage { From = new MailAddress(sender), Subject = subject, Body = html, IsBodyHtml = true };
                AddAddresses(message.To, to);
                AddAddresses(message.CC, cc);
                // An empty To list returns at once, because the addresses are the same for every
                // server.
                if (message.To.Count == 0)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(path))
                {
                    message.Attachments.Add(new Attachment(path));
                }
                using var client = new SmtpClient(server.ip, server.port) { EnableSsl = server.useSSL };
                if (server.requireAuth)
                {
                    client.Credentials = new NetworkCredential(server.username, server.password);
                }
                client.Send(message);
                return true;
            }
            catch (Exception)
            {
                // Try the next server.
            }
        }
        return false;
    }

    private static void AddAddresses(MailAddressCollection collection, List<string> addresses)
    {
        foreach (var address in (addresses ?? new List<string>()).SelectMany(x => (x ?? "").Split(';', ',')).Select(x => x.Trim()).Where(x => x != ""))
        {
            collection.Add(address);
        }
    }
}
