/*
 * Device list filter values; None, Online and Offline alias All, Connected and Disconnected.
 */
using Meltalix.Shared.Data.Dto;

namespace Meltalix.Shared.Data.Data
{
    public enum DeviceFilterType
    {
        All = 0,
        Connected = 1,
        Disconnected = 2,
        Recording = 4,
        NotRecording = 8,
        None = All,
        Online = Connected,
        Offline = Disconnected
    }
}
