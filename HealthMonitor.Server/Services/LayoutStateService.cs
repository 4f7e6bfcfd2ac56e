/*
 * Holds shared UI layout state: whether the drawer is open, the current MudTheme and the page
 * title. Each property setter stores the value and raises its matching event only when the new
 * value differs from the old one. ToggleDrawer, SetTheme and SetPageTitle all go through those
 * setters, so they notify in the same way.
 */
using MudBlazor;



namespace HealthMonitor.Server.Services;



/// <summary>
///     Service for managing layout state and theme settings
/// </summary>
public class LayoutStateService : ILayoutStateService
{
    private bool _drawerOpen;
    private MudTheme _currentTheme;

    public bool DrawerOpen
    {
        get => _drawerOpen;
        set
        {
            if (_drawerOpen != value)
            {
                _drawerOpen = value;
                OnDrawerStateChanged?.Invoke(_drawerOpen);
            }
        }
    }

    public MudTheme CurrentTheme
    {
        get => _currentTheme;
        set
        {
            // This uses the != operator on MudTheme, so whether a new theme counts as a change
            // depends on that type's equality. Assigning the same instance raises no event.
            if (_currentTheme != value)
            {
                _currentTheme = value;
                OnThemeChanged?.Invoke(_currentTheme);
            }
        }
    }

    private string _pageTitle = "Health Monitoring";

    public string PageTitle
    {
        get => _pageTitle;
        set
        {
            if (_pageTitle != value)
            {
                _pageTitle = value;
                OnPageTitleChanged?.Invoke(_pageTitle);
            }
        }
    }

    public event Action<bool>? OnDrawerStateChanged;
    public event Action<MudTheme>? OnThemeChanged;
    public event Action<string>? OnPageTitleChanged;

    public void ToggleDrawer()
    {
        // Going through the property means OnDrawerStateChanged fires on every toggle, since the
        // value always flips.
        DrawerOpen = !DrawerOpen;
    }

    public void SetTheme(MudTheme theme)
    {
        CurrentTheme = theme;
    }

    public void SetPageTitle(string title)
    {
        PageTitle = title;
    }
}
