/*
 * Shared layout state: the drawer flag, the theme and the page title, each with a change event,
 * plus ToggleDrawer, SetTheme and SetPageTitle.
 */
using MudBlazor;

namespace HealthMonitor.Server.Services;

public interface ILayoutStateService
{
    bool DrawerOpen { get; set; }
    MudTheme CurrentTheme { get; set; }
    string PageTitle { get; set; }
    event Action<bool> OnDrawerStateChanged;
    event Action<MudTheme> OnThemeChanged;
    event Action<string> OnPageTitleChanged;

    void ToggleDrawer();
    void SetTheme(MudTheme theme);
    void SetPageTitle(string title);
}
