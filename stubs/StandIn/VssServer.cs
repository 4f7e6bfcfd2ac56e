// Stand-in for the local VSS server's HTTP API: device tree, recording groups (disks), recording
// modes, SMTP servers and the Vortex device ID, all read from the data file (StandIn:VssData) on
// each request (the tree with each server node's statistics counted from it), so an edit there
// (e.g. "connected": false on a camera) shows on the next call.
// Every call needs basic auth with StandIn:VssUser / StandIn:VssPassword.
using System.Text;
using System.Text.Json.Nodes;

namespace HealthMonitor.StandIn;

public static class VssServer
{
    public static WebApplication MapVssServer(this WebApplication app)
    {
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            Authorized(context.HttpContext) ? await next(context) : Results.Unauthorized());
        api.MapGet("/deviceTree", (HttpContext c) => Results.Json(WithStats(Load(c)["tree"]!)));
        api.MapGet("/hddInfos", (HttpContext c) => Results.Json(Load(c)["hddInfos"]));
        api.MapGet("/vortexDeviceId", (HttpContext c) => Results.Json((string)Load(c)["vortexDeviceId"]));
        api.MapGet("/recordingModes", (HttpContext c) =>
        {
            var data = Load(c);
            return Results.Json(ModesUnder(data, (string)data["tree"]!["nodeUID"], false));
        });
        // A relay server's modes are keyed by the camera's own id, without the server's UID.
        api.MapGet("/relayRecordingMode", (HttpContext c, string uid) => Results.Json(ModesUnder(Load(c), uid, true)));
        // An SMTP server listed with port 0 is the SMTP sink of this program.
        api.MapGet("/smtpServers", (HttpContext c, SmtpSink sink) =>
        {
            var servers = Load(c)["smtpServers"]!.AsArray();
            foreach (var server in servers.Where(x => (int)x!["port"] == 0))
            {
                server!["port"] = sink.Port;
            }
            return Results.Json(servers);
        });
        return app;
    }

    internal static JsonNode Load(HttpContext context) => Load(context.RequestServices);

    internal static JsonNode Load(IServiceProvider services)
    {
        var path = services.GetRequiredService<IConfiguration>()["StandIn:VssData"]
            ?? Path.Combine(services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "data", "vss.json");
        return JsonNode.Parse(File.ReadAllText(path))!;
    }

    /// <summary>
    /// True when the request's basic auth is the given account (default: the VSS account).
    /// </summary>
    internal static bool Authorized(HttpContext context, string user = null, string password = null)
    {
        var config = context.RequestServices.GetRequiredService<IConfiguration>();
        user ??= config["StandIn:VssUser"] ?? "admin";
        password ??= config["StandIn:VssPassword"] ?? "admin";
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
        return context.Request.Headers.Authorization.ToString() == expected;
    }

    /// <summary>
    /// Gives each server node (a UID without '/') the statistics of itself and all below it: the
    /// server nodes counted as servers, the others as cameras.
    /// </summary>
    private static JsonNode WithStats(JsonNode tree)
    {
        foreach (var node in NvrServer.Nodes(tree).Prepend(tree).Where(IsServer).ToList())
        {
            var all = NvrServer.Nodes(node).Prepend(node).ToList();
            var servers = all.Where(IsServer).ToList();
            var cameras = all.Except(servers).ToList();
            node["DeviceStats"] = new JsonObject
            {
                ["serverCount"] = servers.Count,
                ["connectedServerCount"] = servers.Count(Connected),
                ["disconnectedServerCount"] = servers.Count(x => !Connected(x)),
                ["deviceCount"] = cameras.Count,
                ["connectedDeviceCount"] = cameras.Count(Connected),
                ["disconnectedDeviceCount"] = cameras.Count(x => !Connected(x)),
                ["recordingDeviceCount"] = cameras.Count(x => string.Equals((string)x["isRecording"], "true", StringComparison.OrdinalIgnoreCase))
            };
        }
        return tree;
    }

    private static bool Connected(JsonNode node) => (bool?)node["connected"] == true;

    private static bool IsServer(JsonNode node) => !((string)node["nodeUID"]!).Contains('/');

    private static List<JsonNode> ModesUnder(JsonNode data, string uid, bool relative)
    {
        var prefix = uid + "/";
        return data["recordingModes"]!.AsArray().Where(x => ((string)x!["nodeId"]).StartsWith(prefix)).Select(x =>
        {
            var mode = x!.DeepClone();
            if (relative)
            {
                mode["nodeId"] = ((string)mode["nodeId"])[prefix.Length..];
            }
            return mode;
        }).ToList();
    }
}
