/*
 * Renders NVRHealthInfoTableComponent with bUnit for a cascaded VSSDevice NVR01, over three stored
 * history rows: two of NVR01 and one of NVR02. MudBlazor services come from AddBlazorSetup, and
 * the program's repositories come through the fallback to the storage scope. The popover and
 * dialog providers are rendered first so that the detail dialog can open.
 */
using Bunit;
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Components.VSS;
using HealthMonitor.Server.DependencyInjection;
using HealthMonitor.Tests.Storage;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace HealthMonitor.Tests.NVR;

public class NVRHealthInfoTableTests
{
    [Fact]
    public async Task Table_ShowsTheNvrsStoredRows_AndTheDetailOfOne()
    {
        using var host = new StorageHost(configure: services => services.AddHealthMonitorServices());
        var repository = host.Get<INVRHistoryRepository>();
        await repository.InsertNVRHistories(new NVRInfoHistory { nodeUID = "NVR01", respStats = new NVRRespStats { cpuUsage = new CpuUsage { usagePercentage = 23.456 }, nvrInfo = new NvrInfo { nvrName = "Warehouse NVR" } } });
        await repository.InsertNVRHistories(new NVRInfoHistory { nodeUID = "NVR01", respStats = new NVRRespStats(), isOnline = false });
        await repository.InsertNVRHistories(new NVRInfoHistory { nodeUID = "NVR02", respStats = new NVRRespStats() });

        await using var context = new BunitContext();
        // Loose mode answers unplanned JS calls with defaults instead of failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddBlazorSetup();
        context.Services.AddFallbackServiceProvider(host.Scope.ServiceProvider);
        context.Render<MudPopoverProvider>();
        var dialogs = context.Render<MudDialogProvider>();
        var table = context.Render<NVRHealthInfoTableComponent>(p => p.AddCascadingValue(new VSSDevice { nodeUID = "NVR01" }));

        // Only NVR01's two rows show; NVR02's row is left out by the cascaded nodeUID.
        table.WaitForAssertion(() => Assert.Equal(2, table.FindAll("tbody tr").Count), TimeSpan.FromSeconds(30));
        // The later-inserted offline row comes first.
        Assert.Equal(new[] { "OFFLINE", "ONLINE" }, table.FindAll(".mud-chip").Select(x => x.TextContent.Trim()));
        // 23.456 is shown rounded to 23.46.
        Assert.Contains("23.46", table.Markup);

        // The selector takes the first toolbar action that is not disabled.
        table.Find("button.dashboard-toolbar-action:not([disabled])").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Warehouse NVR", dialogs.Markup), TimeSpan.FromSeconds(30));
    }
}
