/*
 * Supplies MudBlazor themes; GetCurrentTheme's isDarkMode flag defaults to true.
 */
using MudBlazor;

namespace HealthMonitor.Server.Services
{
    public interface IThemeService
    {
        MudTheme GetDarkTheme();
        MudTheme GetLightTheme();
        MudTheme GetCurrentTheme(bool isDarkMode = true);
    }
}
