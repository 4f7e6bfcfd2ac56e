using System.Text.Json.Nodes;
using HealthMonitor.AWS.Service.Data;
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Core.Proxy;
using HealthMonitor.Core.Services;
using HealthMonitor.Core.SignalR;
using HealthMonitor.Shared.Persistence.Http;
using HealthMonitor.StandIn;
using HealthMonitor.Tests.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace HealthMonitor.Tests.Portal;

/// <summary>
/// StoreService keeps its folder, environment and session in static fields and reads SERVER and
/// AWS_ENDPOINT_URL_SSM from the process, so these tests run alone, after the parallel ones.
/// </summary>
[CollectionDefinition("Portal", DisableParallelization = true)]
public class PortalCollection : ICollectionFixture<PortalHost>;

/// <summary>
/// The stand-in program on free ports over temp data, and the part-005 services joined as the
/// server joins them, pointed at it by SERVER and AWS_ENDPOINT_URL_SSM.
/// </summary>
public sealed class PortalHost : IAsyncLifetime
{
    /// <summary>
    /// The only account in portal.json; LinkAndStartAgent signs in with it and the organization
    /// lists it as owner.
    /// </summary>
    public const string Email = "partner@example.com", Password = "partner-pass";

    public PortalHost()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var port = SMTPHelperTests.FreePort();
        Url = $"http://127.0.0.1:{port}";
        var dataFile = Path.Combine(folder, "portal.json");
        // org-1 and site-1 are the ids LinkAndStartAgent later registers the machine under.
        File.WriteAllText(dataFile, new JsonObject
        {
            ["accounts"] = new JsonArray(new JsonObject { ["email"] = Email, ["password"] = Password }),
            ["organizations"] = JsonNode.Parse("""
                [{"organizationID":"org-1","organizationName":"One","organizationOwner":"partner@example.com","enableRemoteAccess":true,
                  "sites":[{"id":"site-1","name":"Office"}]}]
                """),
            ["ssm"] = new JsonObject
            {
                ["/vpp/vss/parameter"] = Url,
                ["/vpp/hma/remoteAccess/config"] = new JsonObject
                {
                    ["frpServers"] = JsonNode.Parse("""[{"proxyServerAddress":"127.0.0.1","proxyDomain":"tunnel.test"}]"""),
                    ["frpClients"] = new JsonArray(new JsonObject
                    {
                        ["path"] = "/standin/download/frpc", ["hmaCoreVersion"] = null, ["file"] = Path.Combine(AppContext.BaseDirectory, "frpc")
                    })
                }
            }
        }.ToJsonString());
        // Mails, portal data and the client profile all go to the same temp folder.
        App = StandInProgram.Build([$"--StandIn:Port={port}", $"--StandIn:SmtpPort={SMTPHelperTests.FreePort()}",
            $"--StandIn:MailFolder={folder}", $"--StandIn:PortalData={dataFile}", @"--StandIn:PipeName=healthmonitor\vss", $"--StandIn:VssData={HealthMonitor.Tests.VSS.VssStandIn.DataWithoutNvrs()}"]);

        // Set before any service is resolved from the provider built below, and left set until
        // DisposeAsync clears them.
        Environment.SetEnvironmentVariable("SERVER", Url);
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_SSM", Url);
        // Both static folders point into the temp folder, so the profile and remote-access files
        // of a run stay inside it.
        LocalSetting.ProfilePath = folder;
        IAMAnywhere.RemoteAccessFolder = Path.Combine(folder, "RemoteAccessService");
        // Only the environment and port are given; any other Server key read through
        // IConfiguration is absent.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Server:Environment"] = "dev", ["Server:Port"] = "8080"
        }).Build();
        // Everything resolves from one scope that lives as long as the host, so the scoped HMC,
        // frp and IPC services behave as single instances for these tests.
        Services = new ServiceCollection().AddLogging().AddHttpClient().AddMemoryCache()
            .AddSingleton<IConfiguration>(config)
            .AddSingleton<IStoreService, StoreService>()
            .AddSingleton<IHMAgentService, HMAgentService>()
            .AddScoped<IHMCService, HMCService>()
            .AddScoped<IFrpClientManager, FrpClientManager>()
            .AddScoped<IIPCServerService, IPCServerService>()
            .BuildServiceProvider().CreateScope().ServiceProvider;
    }

    public string Url { get; }
    public WebApplication App { get; }
    public IServiceProvider Services { get; }
    /// <summary>
    /// Throws InvalidOperationException when T is not one of the registrations above.
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();
    public AgentHubRecord Hub => App.Services.GetRequiredService<AgentHubRecord>();

    /// <summary>
    /// The login dialog's steps: sign in, register this machine at the first site, store the link
    /// and start the agent.
    /// </summary>
    public async Task<string> LinkAndStartAgent()
    {
        // Each step feeds the next: the access token authorizes the add call, and the returned
        // deviceId and machineUUID are what StoreService saves before the agent starts.
        var hmc = Get<IHMCService>();
        var token = (await hmc.GetResellerAuthenticateResponse(new AuthenticateRequest { Email = Email, Password = Password })).accessToken;
        var added = await hmc.AddOBMServiceToVPP(new AddOBMServiceRequest { machineUUID = "uuid-1", agentVersion = "1.0", serviceType = "VSS" }, "org-1", "site-1", token);
        await Get<IStoreService>().SaveClientConnectionConfig(added.deviceId, added.machineUUID);
        await Get<IHMAgentService>().StartAgentService();
        return added.deviceId;
    }

    /// <summary>
    /// xUnit calls this once before the collection's first test.
    /// </summary>
    public Task InitializeAsync() => App.StartAsync();

    public async Task DisposeAsync()
    {
        await Get<IHMAgentService>().StopAgentService();
        await App.StopAsync();
        Environment.SetEnvironmentVariable("SERVER", null);
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_SSM", null);
    }
}
