// Stand-in for the partner portal's REST API (the HMCCommand paths): sign-in and token refresh
// against the accounts of its data file, organizations and sites from the same file, adding a
// service (a new deviceId) and logout. The data file (StandIn:PortalData, default
// data/portal.json beside the program) also feeds the hub, SSM and frpc-download stand-ins.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HealthMonitor.StandIn;

public class PortalState
{
    // Refusal codes as the portal's ErrorCodeType numbers them.
    private const int UserNotFound = 201, InvalidPassword = 202, InvalidToken = 205;

    public PortalState(string dataFile)
    {
        DataFile = Path.GetFullPath(dataFile);
        Data = JsonNode.Parse(File.ReadAllText(DataFile))!.AsObject();
        foreach (var service in Data["services"]?.AsArray() ?? [])
        {
            Services[(string)service!["deviceId"]!] = service.AsObject();
        }
    }

    public string DataFile { get; }
    /// <summary>A path of the data file, relative to the data file's folder.</summary>
    public string Resolve(string path) => Path.GetFullPath(path, Path.GetDirectoryName(DataFile)!);
    public JsonObject Data { get; }
    /// <summary>Registered services by deviceId: those of the data file and those added.</summary>
    public ConcurrentDictionary<string, JsonObject> Services { get; } = new();
    private readonly ConcurrentDictionary<string, string> _accessTokens = new(), _refreshTokens = new();

    private IEnumerable<JsonObject> Organizations(string email) =>
        (Data["organizations"]?.AsArray() ?? []).Select(x => x!.AsObject()).Where(x => (string)x["organizationOwner"]! == email);

    public static IResult Refuse(int status, int code, string detail) => Results.Json(new
    {
        error = new { code, detail, requestId = Guid.NewGuid().ToString(), timestamp = DateTime.UtcNow }
    }, statusCode: status);

    private IResult IssueTokens(string email)
    {
        var accessToken = Guid.NewGuid().ToString("N");
        var refreshToken = Guid.NewGuid().ToString("N");
        _accessTokens[accessToken] = email;
        _refreshTokens[refreshToken] = email;
        return Results.Json(new { accessToken, refreshToken, hasOrganization = Organizations(email).Any() });
    }

    public IResult SignIn(JsonElement body)
    {
        var email = body.GetProperty("email").GetString();
        var account = (Data["accounts"]?.AsArray() ?? []).FirstOrDefault(x => string.Equals((string)x!["email"], email, StringComparison.OrdinalIgnoreCase));
        if (account == null)
        {
            return Refuse(401, UserNotFound, "USER_NOT_FOUND");
        }
        if ((string)account["password"] != body.GetProperty("password").GetString())
        {
            return Refuse(401, InvalidPassword, "INVALID_PASSWORD");
        }
        // An account may carry the code the portal answers for it (e.g. 203 reset, 204 expired).
        if (account["errorCode"] is JsonNode code)
        {
            return Refuse(401, (int)code, "ACCOUNT_STATE");
        }
        return IssueTokens((string)account["email"]!);
    }

    public IResult Refresh(JsonElement body) =>
        _refreshTokens.TryRemove(body.GetProperty("token").GetString() ?? "", out var email)
            ? IssueTokens(email)
            : Refuse(401, InvalidToken, "INVALID_TOKEN");

    public string? Account(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ") && _accessTokens.TryGetValue(authorization[7..], out var email) ? email : null;
    }

    public IResult GetOrganizations(HttpRequest request, bool withSite)
    {
        if (Account(request) is not string email)
        {
            return Refuse(401, InvalidToken, "INVALID_TOKEN");
        }
        return Results.Json(Organizations(email).Select(x =>
        {
            var organization = x.DeepClone().AsObject();
            if (!withSite)
            {
                organization.Remove("sites");
            }
            return organization;
        }));
    }

    public IResult AddService(HttpRequest request, string orgId, string siteId, JsonElement body)
    {
        if (Account(request) is not string email)
        {
            return Refuse(401, InvalidToken, "INVALID_TOKEN");
        }
        var organization = Organizations(email).FirstOrDefault(x => (string)x["organizationID"]! == orgId);
        if (organization?["sites"]?.AsArray().Any(x => (string)x!["id"]! == siteId) != true)
        {
            return Results.NotFound();
        }
        var service = new JsonObject
        {
            ["machineUUID"] = body.GetProperty("machineUUID").GetString(),
            ["deviceId"] = Guid.NewGuid().ToString(),
            ["siteId"] = siteId,
            ["organizationId"] = orgId,
            ["serviceType"] = body.GetProperty("serviceType").GetString()
        };
        Services[(string)service["deviceId"]!] = service;
        Console.WriteLine($"[portal] service {service["deviceId"]} added to {orgId}/{siteId}");
        return Results.Json(service);
    }

    public IResult Logout(JsonElement body)
    {
        var deviceId = body.GetProperty("deviceId").GetString() ?? "";
        if (!Services.TryGetValue(deviceId, out var service) || (string)service["machineUUID"]! != body.GetProperty("machineUUID").GetString()
            || !Services.TryRemove(deviceId, out _))
        {
            return Results.NotFound();
        }
        Console.WriteLine($"[portal] service {deviceId} logged out");
        return Results.Ok();
    }
}

public static class PortalStandIn
{
    /// <summary>
    /// Registers the portal, hub, SSM and pipe-peer stand-ins. Settings: StandIn:PortalData,
    /// StandIn:PortalHubPath, StandIn:PipeName (see each file).
    /// </summary>
    public static IServiceCollection AddPortalStandIns(this IServiceCollection services, IConfiguration config)
    {
        services.AddSingleton(new PortalState(config["StandIn:PortalData"] ?? Path.Combine(AppContext.BaseDirectory, "data", "portal.json")));
        services.AddSignalR();
        services.AddSingleton<AgentHubRecord>();
        return services.AddPipePeer(config);
    }

    public static WebApplication MapPortalStandIns(this WebApplication app)
    {
        var portal = app.Services.GetRequiredService<PortalState>();
        app.MapPost("/auth/reseller/token", (JsonElement body) => portal.SignIn(body));
        app.MapPost("/auth/reseller/refreshtoken", (JsonElement body) => portal.Refresh(body));
        app.MapGet("/api/reseller/organizations", (HttpRequest request, bool? withSite) => portal.GetOrganizations(request, withSite ?? true));
        app.MapPost("/api/hmc/organizations/{orgId}/sites/{siteId}/services", (HttpRequest request, string orgId, string siteId, JsonElement body) => portal.AddService(request, orgId, siteId, body));
        app.MapPost("/api/hmc/services/logout", (JsonElement body) => portal.Logout(body));
        app.MapAgentHub(app.Configuration);
        app.MapSsmParameterStore();
        app.MapFrpcDownload();
        return app;
    }
}
