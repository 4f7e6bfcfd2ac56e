/*
 * Holds the descriptive fields reported for one device, such as name, address, firmware, ports and
 * storage state. DMDevice reads them to build its JSON and VSSDevice forms.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CsvHelper.Configuration.Attributes;

namespace Meltalix.Shared.Data.Data
{
    public class DMDeviceInfo
    {
        public int d_apstate { get; set; }
        public string d_audio { get; set; }
        public string d_camid { get; set; }
        public string d_camname { get; set; }
        public int d_cport { get; set; }
        public string d_dtime { get; set; }
        public string d_ezver { get; set; }
        public int d_ftp { get; set; }
        /// <summary>
        /// CsvHelper's Name sets the CSV column header, and DisplayName and Display give the label
        /// shown for the field. Only firmware, IP, MAC and model carry such labels.
        /// </summary>
        [Name("Version")]
        [DisplayName("Version")]
        [Display(Name = "Version")]
        public string d_fw { get; set; }
        public string d_hostname { get; set; }
        /// <summary>
        /// d_http and d_https are port numbers; DMDevice.isHttp treats a value above zero as that
        /// port being in use.
        /// </summary>
        public int d_http { get; set; }
        public int d_https { get; set; }
        [Name("IP")]
        [DisplayName("IP")]
        [Display(Name = "IP")]
        public string d_ip { get; set; }
        public int d_iscsvc { get; set; }
        public string d_lang { get; set; }
        [Name("MAC")]
        [DisplayName("MAC")]
        [Display(Name = "MAC")]
        public string d_mac { get; set; }
        [Display(Name = "Model name")]
        public string d_model { get; set; }
        public string d_netcip { get; set; }
        public string d_policy { get; set; }
        public string d_powerfreq { get; set; }
        public string d_sdstatus { get; set; }
        public string d_sdusage { get; set; }
        public string d_svrtype { get; set; }
        public string https_enable { get; set; }
        public string id { get; set; }
        public string ieee8021x_enable { get; set; }
        public string siteid { get; set; }
    }
}
