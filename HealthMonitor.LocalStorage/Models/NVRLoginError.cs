/*
 * Holds a node's identity fields (IP, location IDs, model, name, SDK reference, version, MAC and
 * client type) with CSV header and display labels; unlike the other models here it declares no
 * table or column mapping.
 */
using CsvHelper.Configuration.Attributes;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.LocalStorage.Models
{
    public class NVRLoginError
    {
        [Name("IP")]
        [DisplayName("IP")]
        [System.ComponentModel.DataAnnotations.Display(Name = "IP")]
        public string ip { get; set; }

        [Name("RID")]
        [DisplayName("RID")]
        [System.ComponentModel.DataAnnotations.Display(Name = "RID")]
        public List<string> locationID { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Model name")]
        public string model { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Name")]
        public string name { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "SDK reference")]
        public string nodeUID { get; set; }

        [Name("Version")]
        [DisplayName("Version")]
        [System.ComponentModel.DataAnnotations.Display(Name = "Version")]
        public string version { get; set; }

        [Name("MAC")]
        [DisplayName("MAC")]
        [System.ComponentModel.DataAnnotations.Display(Name = "MAC")]
        public string mac { get; set; }

        public string clientType { get; set; }

        /// <summary>
        /// Builds a one-line summary from name and clientType only, e.g. name "Gate" and clientType
        /// "web" give "StationName :Gate, Client:web"; string concatenation writes a null field as
        /// empty text.
        /// </summary>
        public string GetDescription()
        {
            return "StationName :" + this.name + ", Client:" + this.clientType;
        }





    }
}
