// Stand-in for the host that serves the frp client download (the "frpClients" entries of the
// remote-access config in the data file's "ssm" object): GET /standin/download/<name> sends the
// "file" of the entry whose path ends in that name.
using System.Text.Json.Nodes;

namespace HealthMonitor.StandIn;

public static class FrpcDownloadStandIn
{
    public static void MapFrpcDownload(this WebApplication app)
    {
        var portal = app.Services.GetRequiredService<PortalState>();
        app.MapGet("/standin/download/{name}", (string name) =>
        {
            var entry = (portal.Data["ssm"]?.AsObject() ?? []).SelectMany(x => (x.Value as JsonObject)?["frpClients"]?.AsArray() ?? [])
                .FirstOrDefault(x => ((string)x!["path"]!).Split('/').Last() == name && x["file"] != null);
            return entry == null ? Results.NotFound() : Results.File(portal.Resolve((string)entry["file"]!), "application/octet-stream");
        });
    }
}
