/*
 * Table loading modes. TakePoETableDeviceFromApi is an alias that shares Full's value, 0.
 */
namespace HealthMonitor.Server.Components.Device.PoE.Dto
{
    public enum PoEDeviceTableAction
    {
        Full,
        Selected,
        TakePoETableDeviceFromApi = Full
    }
}
