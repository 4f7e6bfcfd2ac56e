/*
 * PoE switch kinds and topology change commands; Reboot shares RebootDevice's value 3.
 */
namespace Meltalix.Shared.Data.Models
{
    public enum PoEType
    {
        Unknown = 0,
        L2 = 1,
        Lite = 2
    };
    public enum TopologyChangeCMD
    {
        RemoveLink = 2,
        RebootDevice = 3,
        findMySwitch = 4,
        RestoreDefault = 5,
        Reboot = RebootDevice
    }
}
