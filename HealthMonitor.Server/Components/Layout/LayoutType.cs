/*
 * Selects between the default page layout and the home page layout.
 */
namespace HealthMonitor.Server.Components.Layout;

public enum LayoutType
{
    Default,
    Home
}
