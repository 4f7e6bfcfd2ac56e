/*
 * Central layout defaults: drawer and app bar settings, three dialog option presets, the username
 * cookie name and value, cache lifetimes in seconds and timings in milliseconds.
 */
using MudBlazor;

namespace HealthMonitor.Server.Components.Layout;

public static class LayoutConstants
{
    public static class Drawer
    {
        public const Breakpoint DefaultBreakpoint = Breakpoint.Xl;
        public const string DefaultHeight = "100%";
        public const int DefaultElevation = 2;
        public const DrawerVariant DefaultVariant = DrawerVariant.Persistent;
    }

    public static class AppBar
    {
        public const int DefaultElevation = 1;
        public const bool DefaultDense = true;
    }

    public static class DialogOptions
    {
        /// <summary>
        /// ExtraSmallDialog hides the close button, so Escape or the dialog's own actions must
        /// close it. ExtraLargeDialog leaves CloseButton at the library default.
        /// </summary>
        public static readonly MudBlazor.DialogOptions ExtraSmallDialog = new ()
        {
            CloseOnEscapeKey = true,
            CloseButton = false,
            FullWidth = true,
            MaxWidth = MaxWidth.ExtraSmall
        };

        public static readonly MudBlazor.DialogOptions ExtraLargeDialog = new()
        {
            CloseOnEscapeKey = true,
            FullWidth = true,
            MaxWidth = MaxWidth.ExtraLarge
        };

        public static readonly MudBlazor.DialogOptions MediumDialog = new()
        {
            CloseOnEscapeKey = true,
            CloseButton = true,
            FullWidth = true,
            MaxWidth = MaxWidth.Medium
        };
    }

    public static class Cookies
    {
        public const string Username = "username";
        public const string VSSUserValue = "VSS";
    }

    public static class Cache
    {
        /// <summary>
        /// These lifetimes are in seconds, so 60 keeps a cached device tree or disk info for one
        /// minute.
        /// </summary>
        public const int DefaultDeviceTreeCacheSeconds = 60;
        public const int DefaultHDDInfoCacheSeconds = 60;
    }

    public static class Timing
    {
        public const int DefaultToastDurationMs = 3000;
        public const int NavigationDelayMs = 100;
    }
}
