/*
 * String codes for recording modes and for PoE-related device kinds.
 */
namespace Meltalix.Shared.Data.Dto
{
    public static class RecordingModeDefine
    {
        /// <summary>
        /// Codes are all upper case while VSSDefine's recording mode strings are mixed case, and C#
        /// == compares case-sensitively.
        /// </summary>
        public const string Alarm = "ALARM";
        public const string Continuous = "CONTINUOUS";
        public const string Custom = "CUSTOM";
        public const string Defaultschedule = "DEFAULTSCHEDULE";
        public const string Event = "EVENT";
        public const string Manual = "MANUAL";
        public const string Motiondetection = "MOTIONDETECTION";
        public const string Off = "OFF";
        public const string Scheduled = "SCHEDULED";
    }

    public static class PoEDeviceType
    {
        public const string SWITCH = "SWITCH";
        /// <summary>
        /// Unlike the other values, this one has mixed case and a space.
        /// </summary>
        public const string IPCamera = "IP Camera";
        public const string Others = "Others";
        public const string NVR = "NVR";
        public const string VMS = "VMS";
        public const string PC = "PC";
    }
}
