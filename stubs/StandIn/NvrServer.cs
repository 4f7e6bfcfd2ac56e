// Stand-in for the Linux NVRs of the VSS device tree: every tree node that has an entry under
// "nvrHealth" in the data file answers on 127.0.0.1 at the node's own port (ports are read at
// start, the rest on each request) with its health, cyber-security counters and channel
// statuses, for basic auth with the node's user and its hex password decoded. A tester raises a
// password-error counter by one with POST /standin/nvr/passwordError?kind=local (or web) on the
// NVR's port.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace HealthMonitor.StandIn;

public static class NvrServer
{
    public static WebApplication MapNvrs(this WebApplication app)
    {
        // Once a listener is added here, the configured URL is no longer used unless it is added too.
        if (app.Urls.Count == 0)
        {
            foreach (var url in (app.Configuration["urls"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                app.Urls.Add(url);
            }
        }
        var data = VssServer.Load(app.Services);
        foreach (var node in Nodes(data["tree"]).Where(x => data["nvrHealth"]?[(string)x["nodeUID"]] != null))
        {
            app.Urls.Add($"http://127.0.0.1:{(int)node["port"]}");
        }
        var raised = new ConcurrentDictionary<string, int>();
        var nvr = app.MapGroup("/api/nvr").AddEndpointFilter(async (context, next) =>
        {
            var (_, node) = Find(context.HttpContext);
            if (node == null)
            {
                return Results.NotFound();
            }
            var password = Encoding.UTF8.GetString(Convert.FromHexString((string)node["password"] ?? ""));
            return VssServer.Authorized(context.HttpContext, (string)node["user"], password) ? await next(context) : Results.Unauthorized();
        });
        nvr.MapGet("/health", (HttpContext c) => Results.Json(Health(c, raised)));
        nvr.MapGet("/cyberSecurity", (HttpContext c) => Results.Json(Health(c, raised)["cyberSecurity"]));
        nvr.MapGet("/channelStatus", (HttpContext c) => Results.Json(Health(c, raised)["channelStatus"]));
        app.MapPost("/standin/nvr/passwordError", (HttpContext c, string kind) =>
        {
            var (_, node) = Find(c);
            if (node == null)
            {
                return Results.NotFound();
            }
            raised.AddOrUpdate($"{node["nodeUID"]}:{Counter(kind)}", 1, (_, n) => n + 1);
            return Results.Ok();
        });
        return app;
    }

    private static string Counter(string kind) => kind == "web" ? "webPasswordErrors" : "localPasswordErrors";

    private static JsonNode Health(HttpContext context, ConcurrentDictionary<string, int> raised)
    {
        var (data, node) = Find(context);
        var uid = (string)node["nodeUID"];
        var health = data["nvrHealth"][uid];
        foreach (var counter in new[] { Counter("local"), Counter("web") })
        {
            health["cyberSecurity"][counter] = (int)health["cyberSecurity"][counter] + raised.GetValueOrDefault($"{uid}:{counter}");
        }
        return health;
    }

    /// <summary>
    /// The NVR node listening on the request's local port; null for other ports.
    /// </summary>
    private static (JsonNode data, JsonNode node) Find(HttpContext context)
    {
        var data = VssServer.Load(context);
        var node = Nodes(data["tree"]).FirstOrDefault(x => (int?)x["port"] == context.Connection.LocalPort
            && data["nvrHealth"]?[(string)x["nodeUID"]] != null);
        return (data, node);
    }

    /// <summary>
    /// Every node below the parent, depth first.
    /// </summary>
    internal static IEnumerable<JsonNode> Nodes(JsonNode parent)
    {
        foreach (var child in parent["children"]?.AsArray() ?? new JsonArray())
        {
            yield return child;
            foreach (var node in Nodes(child))
            {
                yield return node;
            }
        }
    }
}
