// Stand-in for the PoE switches the Health Monitor watches (PoEService), of both kinds: L2 and
// Lite. Each switch of the data file (setting StandIn:PoeData; none is started without it) answers
// on its own 127.0.0.1 port from that file, checks its account, serves what the file holds under
// "cgi/get.cgi?cmd=NAME" (sys_info, poe_status, dev_list_table, ip_address) and applies a reboot
// (topology_change, cmdtype 3) by marking the device in its table. L2 signs in at
// "cgi/set.cgi?cmd=login" and names its session by the "sessid" query value; Lite signs in at
// "login.cgi" and sets a SID cookie. Without a live session a switch answers with its login page
// ("/login.html" or "/login.cgi"). POST /standin/expire on a switch's port ends its sessions.
using System.Net;
using System.Text.Json.Nodes;

namespace HealthMonitor.StandIn;

public class PoeSwitchStandIn : IHostedService
{
    private const int RebootCmd = 3;
    private readonly string _dataPath;
    private WebApplication _app;

    public PoeSwitchStandIn(IConfiguration config)
    {
        _dataPath = config["StandIn:PoeData"];
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_dataPath))
        {
            return;
        }
        var data = JsonNode.Parse(await File.ReadAllTextAsync(_dataPath, cancellationToken));
        var switches = data["switches"].AsArray().Select(x => new Switch(x.AsObject())).ToDictionary(x => (int)x.Data["port"]);
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(o =>
        {
            foreach (var port in switches.Keys)
            {
                o.Listen(IPAddress.Loopback, port);
            }
        });
        _app = builder.Build();
        _app.Run(ctx => Handle(switches[ctx.Connection.LocalPort], ctx));
        await _app.StartAsync(cancellationToken);
        foreach (var (port, sw) in switches)
        {
            Console.WriteLine($"[poe] {sw.Data["type"]} switch {sw.Data["name"]} on 127.0.0.1:{port}");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app != null)
        {
            await _app.StopAsync(cancellationToken);
        }
    }

    private class Switch(JsonObject data)
    {
        public JsonObject Data { get; } = data;
        public HashSet<string> Sessions { get; } = new();
    }

    private static async Task Handle(Switch sw, HttpContext ctx)
    {
        JsonNode body = null;
        if (HttpMethods.IsPost(ctx.Request.Method))
        {
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            try { body = text == "" ? null : JsonNode.Parse(text); } catch (Exception) { ctx.Response.StatusCode = 400; return; }
        }
        int status;
        JsonNode reply;
        string cookie = null;
        lock (sw)
        {
            (status, reply, cookie) = Answer(sw, ctx.Request, body);
        }
        ctx.Response.StatusCode = status;
        if (cookie != null)
        {
            ctx.Response.Headers.SetCookie = $"SID={cookie}; Path=/; HttpOnly";
        }
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(reply.ToJsonString());
    }

    private static (int, JsonNode, string) Answer(Switch sw, HttpRequest request, JsonNode body)
    {
        var data = sw.Data;
        var lite = (string)data["type"] == "Lite";
        var path = request.Path.Value;
        var cmd = request.Query["cmd"].ToString();
        var post = HttpMethods.IsPost(request.Method);
        if (post && path == "/standin/expire")
        {
            var ended = sw.Sessions.Count;
            sw.Sessions.Clear();
            return (200, new JsonObject { ["expired"] = ended }, null);
        }
        if (post && (lite ? path == "/login.cgi" : path == "/cgi/set.cgi" && cmd == "login"))
        {
            var account = body?[lite ? "users_login_auth" : "login"];
            var ok = (string)account?["username"] == (string)data["username"] && (string)account?["password"] == (string)data["password"];
            if (lite)
            {
                var sid = ok ? Guid.NewGuid().ToString("N") : null;
                if (ok) sw.Sessions.Add(sid);
                return (200, new JsonObject { ["response"] = new JsonObject { ["status"] = ok ? "ok" : "error", ["message"] = ok ? "" : "wrong username or password" } }, sid);
            }
            if (ok) sw.Sessions.Add(request.Query["sessid"].ToString());
            return (200, new JsonObject { ["redirect_url"] = ok ? "/home.html" : "/login.html" }, null);
        }
        var session = lite ? request.Cookies["SID"] : request.Query["sessid"].ToString();
        if (string.IsNullOrEmpty(session) || !sw.Sessions.Contains(session))
        {
            return (200, new JsonObject { ["redirect_url"] = lite ? "/login.cgi" : "/login.html" }, null);
        }
        if (!post && path == "/cgi/get.cgi" && data[cmd] != null)
        {
            return (200, data[cmd].DeepClone(), null);
        }
        if (post && path == "/cgi/set.cgi" && cmd == "topology_change")
        {
            var change = body?["topology_change"];
            if (change?["cmdtype"]?.GetValue<int>() != RebootCmd)
            {
                return (400, new JsonObject { ["data"] = "unsupported cmdtype" }, null);
            }
            var device = data["dev_list_table"]?["device_list_table"]?.AsArray().SelectMany(x => x["device_list"].AsArray())
                .FirstOrDefault(x => string.Equals((string)x["mac"], (string)change["mac"], StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                return (404, new JsonObject { ["data"] = "no such device" }, null);
            }
            var now = DateTime.Now;
            device["status"] = "rebooting";
            if (device["events"] is not JsonArray events)
            {
                device["events"] = events = new JsonArray();
            }
            events.Add(new JsonObject { ["date"] = now.ToString("yyyy-MM-dd"), ["time"] = now.ToString("HH:mm:ss"), ["message"] = "reboot" });
            return (200, new JsonObject { ["data"] = "ok" }, null);
        }
        return (404, new JsonObject { ["data"] = "not found" }, null);
    }
}
