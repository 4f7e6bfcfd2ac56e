using HealthMonitor.Server.DependencyInjection;
using MudBlazor;

namespace HealthMonitor.Server.Services
{
    /// <summary>
    /// The program's theme is dark; the light one is MudBlazor's default.
    /// </summary>
    public class ThemeService : IThemeService
    {
        public MudTheme GetDarkTheme() => HealthMonitorModule.GetHMTheme();

        public MudTheme GetLightTheme() => new MudTheme();

        public MudTheme GetCurrentTheme(bool isDarkMode = true) => isDarkMode ? GetDarkTheme() : GetLightTheme();
    }
}
