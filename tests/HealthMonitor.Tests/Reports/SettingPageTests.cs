/*
 * Renders SettingLayout twice with bUnit over one StorageHost. The first render enters a sender
 * and two recipients, ticks a checkbox, sets the number field to 600 and clicks both save buttons.
 * The repository must then hold those values, and a second render in a fresh context must show
 * them. Only the storage outlives the contexts, so only saved values can carry across.
 */
using Bunit;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using HealthMonitor.Server.Components.Setting;
using HealthMonitor.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

namespace HealthMonitor.Tests.Reports;

public class SettingPageTests
{
    [Fact]
    public async Task SettingPage_SavesTheNotifySettingsAndSessionMinutes_AndReadsThemBack()
    {
        // Only ConfigManager is registered here; the page's setting repository comes from the
        // storage host.
        using var storage = new StorageHost(configure: services => services.AddSingleton<IConfigManager, ConfigManager>());
        // Each context needs its own services, so both renders go through this helper, which waits
        // until both text inputs exist.
        IRenderedComponent<SettingLayout> Open(BunitContext context)
        {
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            context.Services.AddMudServices().AddSingleton(storage.Get<ISettingRepository>()).AddSingleton(storage.Get<IConfigManager>());
            var page = context.Render<SettingLayout>();
            page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("input[type=text]").Count));
            return page;
        }

        await using (var context = new BunitContext())
        {
            var page = Open(context);
            // Each element is found and used in one go, so no render comes in between.
            await page.InvokeAsync(() => page.FindAll("input[type=text]")[0].Change("hm@example.com"));
            await page.InvokeAsync(() => page.FindAll("input[type=text]")[1].Change("ops@example.com;boss@example.com"));
            // The fourth checkbox turns on LoginStatus, as the assertion below shows; CPUStatus
            // stays false.
            await page.InvokeAsync(() => page.FindAll("input[type=checkbox]")[3].Change(true));
            await page.InvokeAsync(() => page.Find("input[type=number]").Change("600"));
            // Both ml-auto buttons are clicked, so the notify settings and the session minutes are
            // both saved before the context closes.
            await page.InvokeAsync(() => page.FindAll("button.ml-auto")[0].ClickAsync(new()));
            await page.InvokeAsync(() => page.FindAll("button.ml-auto")[1].ClickAsync(new()));
        }

        var repository = storage.Get<ISettingRepository>();
        var setting = await repository.GetNotifySetting();
        Assert.Equal(("hm@example.com", "ops@example.com;boss@example.com", true, false), (setting.Sender, setting.Recipient, setting.LoginStatus, setting.CPUStatus));
        Assert.Equal(600, (await repository.GetStatusConfiguration()).NetworkSessionDefaultMin);

        await using (var context = new BunitContext())
        {
            var page = Open(context);
            // The first field fills only after loading, so it is waited for before the other
            // fields are read.
            page.WaitForAssertion(() => Assert.Equal("hm@example.com", page.FindAll("input[type=text]")[0].GetAttribute("value")));
            Assert.Equal("600", page.Find("input[type=number]").GetAttribute("value"));
            Assert.True(page.FindAll("input[type=checkbox]")[3].HasAttribute("checked"));
        }
    }
}
