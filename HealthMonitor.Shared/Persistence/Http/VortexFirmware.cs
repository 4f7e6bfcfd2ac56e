using System.Text.Json.Serialization;

namespace HealthMonitor.Shared.Persistence.Http
{
    /// <summary>
    /// One firmware of the manifest, with the state of its local copy.
    /// </summary>
    public class VortexFirmware
    {
        [JsonPropertyName("pid")]
        public string Pid { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; }

        [JsonPropertyName("path")]
        public string Path { get; set; }

        public DateTime DownloadedAt { get; set; }

        public FileStatus _fileStatus { get; set; }

        public string LocalPath { get; set; }

        public Error error { get; set; }
    }
}
