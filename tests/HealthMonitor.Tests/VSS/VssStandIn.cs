/*
 * Runs StandInProgram on free loopback ports over a private copy of its VSS data file, and builds
 * the VSS, plugin and NVR clients in their own service provider. StartAsync builds the object and
 * starts the app. RestartAsync stops and rebuilds it with the same arguments, so ports and data
 * edits carry over. Edit and Node change the JSON copy that the app serves. Disposal releases the
 * clients and then the app.
 */
using System.Text.Json.Nodes;
using HealthMonitor.StandIn;
using HealthMonitor.Tests.Shared;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace HealthMonitor.Tests.VSS;

/// <summary>
/// The stand-in program on free ports with a temp copy of its data file (NVR01 moved to a free
/// port), plus the project's VSS, plugin and NVR clients registered as the server registers them.
/// </summary>
internal sealed class VssStandIn : IAsyncDisposable
{
    /// <summary>
    /// These arguments are kept so that each restart binds the same ports and reads the same data
    /// file.
    /// </summary>
    private readonly string[] _args;
    private WebApplication _app;

    private VssStandIn()
    {
        // DataFile has to be set first because Edit reads it.
        DataFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "vss.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "vss.json"), DataFile);
        NvrPort = SMTPHelperTests.FreePort();
        // NVR01 is moved to its own free port in the copy, leaving the file shipped with the tests
        // unchanged.
        Edit(data => Node(data, "NVR01")["port"] = NvrPort);
        // Port and SmtpPort come from property initializers, which run before this body, so they
        // are already set here. The user and password match those in Server.
        _args = new[]
        {
            $"--StandIn:Port={Port}", $"--StandIn:SmtpPort={SmtpPort}", $"--StandIn:VssData={DataFile}",
            "--StandIn:VssUser=hm", "--StandIn:VssPassword=secret", "--Logging:LogLevel:Default=Warning",
            $"--StandIn:MailFolder={Path.GetDirectoryName(DataFile)}"
        };
        // The clients under test are registered as singletons in a provider apart from the app's
        // own services.
        Services = new ServiceCollection().AddLogging().AddHttpClient()
            .AddSingleton<IVSSService, VSSService>()
            .AddSingleton<IVSSPluginService, VSSPluginService>()
            .AddSingleton<INVRService, NVRService>()
            .BuildServiceProvider();
    }

    public int Port { get; } = SMTPHelperTests.FreePort();
    public int SmtpPort { get; } = SMTPHelperTests.FreePort();
    public int NvrPort { get; }
    public string DataFile { get; }
    public ServiceProvider Services { get; }
    /// <summary>
    /// Builds a new object on each get, so a caller may change it without affecting other calls.
    /// </summary>
    public VSSServer Server => new() { ip = "127.0.0.1", port = Port, account = "hm", password = "secret" };

    public static async Task<VssStandIn> StartAsync()
    {
        var standIn = new VssStandIn();
        await standIn.RestartAsync();
        return standIn;
    }

    /// <summary>
    /// The old app is stopped and disposed first so its ports are free when the new one binds them.
    /// </summary>
    public async Task RestartAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        _app = StandInProgram.Build(_args);
        await _app.StartAsync();
    }

    /// <summary>
    /// Parses the whole file, applies the change and writes the result back to the same file.
    /// </summary>
    public void Edit(Action<JsonNode> edit)
    {
        var data = JsonNode.Parse(File.ReadAllText(DataFile))!;
        edit(data);
        File.WriteAllText(DataFile, data.ToJsonString());
    }

    /// <summary>
    /// The stand-in's VSS data without NVRs, for stand-ins started for other hosts, so that they
    /// bind no NVR port.
    /// </summary>
    public static string DataWithoutNvrs()
    {
        // Starts from the shipped data and removes its top-level nvrHealth entry. The result is
        // written to its own temp directory and its path returned.
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "vss.json")))!;
        data.AsObject().Remove("nvrHealth");
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "vss.json");
        File.WriteAllText(file, data.ToJsonString());
        return file;
    }

    /// <summary>
    /// Throws from First when no node has the UID.
    /// </summary>
    public static JsonNode Node(JsonNode data, string uid) => Nodes(data["tree"]!).First(x => (string)x["nodeUID"] == uid);

    /// <summary>
    /// A pre-order walk: each child comes before its own descendants, and the node passed in is not
    /// yielded itself.
    /// </summary>
    private static IEnumerable<JsonNode> Nodes(JsonNode parent) =>
        parent["children"]!.AsArray().SelectMany(x => Nodes(x!).Prepend(x!));

    public async Task<HttpResponseMessage> PostAsync(int port, string path, string body = "")
    {
        // A new client per call posts the body as plain text content to the given loopback port.
        using var client = new HttpClient();
        return await client.PostAsync($"http://127.0.0.1:{port}{path}", new StringContent(body));
    }

    public async ValueTask DisposeAsync()
    {
        // The clients are disposed before the app is stopped.
        await Services.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
