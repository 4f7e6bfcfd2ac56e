/*
 * Picks an icon string and a MudBlazor colour for a device.
 */
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Server.Services;

public enum CameraType
{
    Default,
    Fisheye,
    PTZ
}

public interface ICameraIconService
{
    string GetIcon(VSSDevice device);
    MudBlazor.Color GetColor(VSSDevice device);
}
