namespace Meltalix.Shared.Data.Data
{
    /// <summary>
    /// EventExtraInfo of the plugin's LoginFail event; the nested classes are the extra info of
    /// the station, camera and node-remove notices.
    /// </summary>
    public class VSSLoginFailExtraInfo
    {
        public string UserName { get; set; }
        public string IP { get; set; }
        public string StationName { get; set; }

        public string GetDescription()
        {
            return $"Login failed on {StationName}: user {UserName} from {IP}";
        }

        public class NotifyStationStatusInfo
        {
            public string stationUID { get; set; }
            public bool connected { get; set; }
            public string reason { get; set; }
        }

        public class NotifyCameraStatusInfo
        {
            public string camUID { get; set; }
            public bool connected { get; set; }
        }

        public class DeviceRemoveInfo
        {
            public string nodeUID { get; set; }
            public string name { get; set; }
        }
    }

    /// <summary>
    /// EventExtraInfo of the plugin's RecordingError event; Name is the camera's node UID.
    /// </summary>
    public class VSSRecordErrorExtraInfo
    {
        public string Name { get; set; }
        public string CameraName { get; set; }
        public string Reason { get; set; }

        public string GetDescription()
        {
            return $"Recording error on {CameraName ?? Name}: {Reason}";
        }
    }
}
