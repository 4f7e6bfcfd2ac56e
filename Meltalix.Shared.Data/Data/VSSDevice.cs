using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CsvHelper.Configuration.Attributes;
using Meltalix.Shared.Data.Dto;

namespace Meltalix.Shared.Data.Data
{
    /// <summary>
    /// One node of the VSS device tree (server, NVR or camera); travels as JSON inside the tree
    /// and the plugin messages.
    /// </summary>
    public class VSSDevice
    {
        [Name("SDK reference")]
        [DisplayName("SDK reference")]
        [Display(Name = "SDK reference")]
        public string nodeUID { get; set; }

        [Name("Name")]
        [DisplayName("Name")]
        [Display(Name = "Name")]
        public string name { get; set; }

        [Name("Model name")]
        [DisplayName("Model name")]
        [Display(Name = "Model name")]
        public string model { get; set; }

        [Name("IP")]
        [DisplayName("IP")]
        [Display(Name = "IP")]
        public string ip { get; set; }

        public int port { get; set; }

        [Name("MAC")]
        [DisplayName("MAC")]
        [Display(Name = "MAC")]
        public string mac { get; set; }

        [Name("Version")]
        [DisplayName("Version")]
        [Display(Name = "Version")]
        public string version { get; set; }

        public string firmwareVersion { get; set; }

        [Name("Brand")]
        [DisplayName("Brand")]
        [Display(Name = "Brand")]
        public string brand { get; set; }

        public string user { get; set; }

        /// <summary>
        /// Hex-encoded, as the tree carries it.
        /// </summary>
        public string password { get; set; }

        /// <summary>
        /// "true" or "false".
        /// </summary>
        [Name("Recording")]
        [DisplayName("Recording")]
        [Display(Name = "Recording")]
        public string isRecording { get; set; }

        /// <summary>
        /// UID and name of the server the device belongs to.
        /// </summary>
        public string rootUID { get; set; }
        public string rootName { get; set; }

        public bool connected { get; set; }
        public bool hasNVRHealthAPI { get; set; }
        public bool? isLinuxNVR { get; set; }
        public bool processBusy { get; set; }

        public List<string> locationID { get; set; }
        public List<VSSDevice> children { get; set; }
        public DeviceExtendInfo DeviceStats { get; set; }
        public DateTime updateTime { get; set; }
    }
}
