using Bunit;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.DependencyInjection;
using HealthMonitor.Tests.Storage;
using HealthMonitor.Tests.VSS;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Services;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace HealthMonitor.Tests.Pages;

/// <summary>
/// A bUnit context with MudBlazor's services (AddBlazorSetup) over the program's services
/// (AddHealthMonitorServices) on a temp storage and the VSS stand-in, with the Mud providers
/// rendered so that dialogs open.
/// </summary>
internal sealed class PagesHost : BunitContext
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private PagesHost(VssStandIn standIn)
    {
        StandIn = standIn;
        Storage = new StorageHost(configure: s => s.AddHttpClient().AddMemoryCache().AddHealthMonitorServices(), settings: new()
        {
            ["VMS:port"] = standIn.Port.ToString(),
            ["VMS:UserName"] = "hm",
            ["VMS:Ticket"] = "cLNY5LS3x+aeElFE3ffREA=="
        });
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddBlazorSetup();
        Services.AddFallbackServiceProvider(Storage.Scope.ServiceProvider);
        Popovers = Render<MudPopoverProvider>();
        Dialogs = Render<MudDialogProvider>();
    }

    public VssStandIn StandIn { get; }
    public StorageHost Storage { get; }
    public IRenderedComponent<MudPopoverProvider> Popovers { get; }
    public IRenderedComponent<MudDialogProvider> Dialogs { get; }

    public static async Task<PagesHost> StartAsync() => new(await VssStandIn.StartAsync());

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// One pass of VSSHostedService over the stand-in: the tree read afresh, its device histories
    /// written, and the refresh raised.
    /// </summary>
    public async Task VssPassAsync()
    {
        var vss = Get<IVSSService>();
        var tree = await vss.GetLocalHMdeviceTree(Get<IConfigManager>().server, false);
        await Get<IDeviceHistoryRepository>().mergeHMDeviceTreeResp(tree, new List<RecordingMode>());
        await vss.InvokeLocalVSSRequestRefreshAsync();
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        Storage.Dispose();
        await StandIn.DisposeAsync();
    }
}
