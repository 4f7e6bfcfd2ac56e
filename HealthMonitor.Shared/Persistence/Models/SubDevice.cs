using HealthMonitor.Shared.Persistence;
namespace HealthMonitor.Shared.Persistence.Models
{
    /// <summary>
    /// One device under this service, as the hub's device-status and status payloads carry it.
    /// </summary>
    public class SubDevice
    {
        public string DeviceId { get; set; }
        public string DeviceType { get; set; }
        public string Name { get; set; }
        public string ModelName { get; set; }
        public string Firmware { get; set; }
        public string IpAddress { get; set; }
        public string Mac { get; set; }
        public int Port { get; set; }
        public string Server { get; set; }
        public bool Connected { get; set; }
        public bool IsRecording { get; set; }
        public List<string> RecordingModes { get; set; }
        public DateTime? HealthCheckTime { get; set; }
        public DateTime? LastOnlineTime { get; set; }
        public ServiceStatus Status { get; set; }
    }

    /// <summary>
    /// The status flags of the service or of one device.
    /// </summary>
    public class ServiceStatus : OnPremisesServiceStatusRequesting
    {
    }

    public class RemoteAccess : OnPremisesRemoteAccessRequest
    {
    }

    public class CameraStatistics
    {
    }

    public class ServerStatistics
    {
    }
}
