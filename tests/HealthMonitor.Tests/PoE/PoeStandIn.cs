using System.Text.Json.Nodes;
using HealthMonitor.StandIn;
using HealthMonitor.Tests.Shared;
using Meltalix.Shared.Data.Models;
using Microsoft.AspNetCore.Builder;

namespace HealthMonitor.Tests.PoE;

/// <summary>
/// The stand-in program on free ports with a temp copy of the PoE data file, each switch moved to a
/// free port.
/// </summary>
internal sealed class PoeStandIn : IAsyncDisposable
{
    private WebApplication _app;

    public JsonArray Switches { get; private set; }

    public static async Task<PoeStandIn> StartAsync()
    {
        var standIn = new PoeStandIn();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent folders until the data file is found; if no ancestor has it, dir turns
        // null and the loop throws a NullReferenceException.
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/StandIn/data/poe.json")))
        {
            dir = dir.Parent;
        }
        var data = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(dir.FullName, "stubs/StandIn/data/poe.json")));
        standIn.Switches = data["switches"].AsArray();
        foreach (var sw in standIn.Switches)
        {
            sw["port"] = SMTPHelperTests.FreePort();
        }
        var temp = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(temp, "poe.json"), data.ToJsonString());
        // Without its NVRs, which would take their fixed ports.
        var vss = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "data", "vss.json"))).AsObject();
        vss.Remove("nvrHealth");
        await File.WriteAllTextAsync(Path.Combine(temp, "vss.json"), vss.ToJsonString());
        standIn._app = StandInProgram.Build(new[]
        {
            $"--StandIn:PoeData={Path.Combine(temp, "poe.json")}", $"--StandIn:VssData={Path.Combine(temp, "vss.json")}",
            $"--StandIn:Port={SMTPHelperTests.FreePort()}",
            $"--StandIn:SmtpPort={SMTPHelperTests.FreePort()}", $"--StandIn:MailFolder={Path.Combine(temp, "mails")}",
            "--Logging:LogLevel:Default=Warning"
        });
        await standIn._app.StartAsync();
        return standIn;
    }

    /// <summary>
    /// Returns the first switch whose type text equals the enum name, e.g. PoEType.Lite matches
    /// "Lite"; First throws InvalidOperationException when none does.
    /// </summary>
    public JsonNode Data(PoEType type) => Switches.First(x => (string)x["type"] == type.ToString());

    /// <summary>The switch of that kind as PoEDrawer would take it: address and account.</summary>
    public PoESwitch Switch(PoEType type, string password = null)
    {
        var sw = Data(type);
        // The switch's port doubles as its Id, and a non-null password argument replaces the one
        // from the file.
        return new PoESwitch
        {
            Id = (int)sw["port"], Name = (string)sw["name"], Ip = "127.0.0.1", Port = (int)sw["port"], PoEType = type,
            Username = (string)sw["username"], Password = password ?? (string)sw["password"]
        };
    }

    /// <summary>
    /// Only the first device_list_table entry's first device_list is read, and its MACs keep file
    /// order.
    /// </summary>
    public List<string> Macs(PoEType type) =>
        Data(type)["dev_list_table"]["device_list_table"][0]["device_list"].AsArray().Select(x => (string)x["mac"]).ToList();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
