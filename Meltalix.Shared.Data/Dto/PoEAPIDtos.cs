/*
 * Request and response shapes for PoE switch web APIs, grouped by endpoint: L2 and Lite login
 * bodies, port PoE configuration, system information, port link status, PoE power status, IP
 * interfaces, the redirect reply, the connected device table, and topology change commands. Each
 * nested class mirrors one level of the JSON body, so callers reach a value by walking properties
 * such as system.information.ram. L2 and Lite login bodies have different shapes, so the caller
 * must pick the class that matches the switch type. Labelled properties set CSV headers through
 * CsvHelper's Name and UI labels through DisplayName.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Dynamic;
using System.Numerics;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;
using Meltalix.Shared.Data.Models;
using DisplayAttribute = System.ComponentModel.DataAnnotations.DisplayAttribute;

namespace Meltalix.Shared.Data.Dto
{
    public class PoEAPIDtos
    {


    }

    #region L2

    public class PoELoginInfo
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    /// <summary>
    /// The L2 login body nests its credentials under a login object.
    /// </summary>
    public class PoELoginRequest
    {
        public PoELoginInfo login { get; set; }
    }

    #endregion L2

    #region Lite
    /// <summary>
    /// The Lite login body nests its credentials under users_login_auth instead of login.
    /// </summary>
    public class PoELoginConfigRequest
    {
        public PoELoginConfigUser users_login_auth { get; set; }
    }

    public class PoELoginConfigUser
    {
        public string username { get; set; }
        public string password { get; set; }
        /// <summary>
        /// Sent as 3 unless a caller overrides it.
        /// </summary>
        public int agent { get; set; } = 3;
    }

    public class PoELoginResponseStatus
    {
        public string status { get; set; }
        public int privilege { get; set; }
        public int agent_id { get; set; }
        public string user { get; set; }
    }

    /// <summary>
    /// Lite login replies wrap status and message in a response object, so callers read
    /// response.status rather than a top-level field.
    /// </summary>
    public class LitePoELoginResult
    {
        public string status { get; set; }
        public string message { get; set; }
    }

    public class LitePoELoginResponse
    {
        public LitePoELoginResult response { get; set; }
    }


    #endregion

    /// <summary>
    /// JsonPropertyName fixes the wire names for System.Text.Json, so the C# properties can be
    /// renamed without changing the JSON; ProfileId maps to profile_id.
    /// </summary>
    public class PoEPortConfig
    {
        [JsonPropertyName("Port")] public int Port { get; set; }

        [JsonPropertyName("Mode")] public int Mode { get; set; }

        [JsonPropertyName("Pri")] public int Pri { get; set; }

        [JsonPropertyName("MaxPwr")] public int MaxPwr { get; set; }

        [JsonPropertyName("ExtendMode")] public int ExtendMode { get; set; }

        [JsonPropertyName("profile_id")] public int ProfileId { get; set; }
    }

    public class PoeConfigResp
    {
        [JsonPropertyName("poe_ver")] public string PoeVer { get; set; }

        [JsonPropertyName("poe_mgmt_mode")] public int PoeMgmtMode { get; set; }

        [JsonPropertyName("poe_max_power")] public int PoeMaxPower { get; set; }

        [JsonPropertyName("capacitor")] public int Capacitor { get; set; }

        /// <summary>
        /// Holds one PoEPortConfig per port entry. Unlike PortStatusResp.data, this list has no
        /// initial value and stays null when the reply lacks data.
        /// </summary>
        [JsonPropertyName("data")] public List<PoEPortConfig> Data { get; set; }
    }

    #region sysinfo

    public class Information
    {
        public string model_name { get; set; }
        public string description { get; set; }
        public string hardware_version { get; set; }
        public string mechanical_version { get; set; }
        public string firmware_version { get; set; }
        public string mac_addr { get; set; }
        public string serial_number { get; set; }
        public string system_name { get; set; }
        public string location { get; set; }
        public string contact { get; set; }
        public string system_date { get; set; }
        public string uptime { get; set; }
        /// <summary>
        /// cpu_load, uptime and system_date arrive as strings and stay unparsed, while the three
        /// temperatures are integers.
        /// </summary>
        public string cpu_load { get; set; }
        public Ram ram { get; set; }
        public int temperature_1 { get; set; }
        public int temperature_2 { get; set; }
        public int temperature_3 { get; set; }
    }

    public class Ram
    {
        [DisplayName("Ram total")]
        [Name("Ram total")]
        public string total { get; set; }

        [DisplayName("Ram free")]
        [Name("Ram free")]
        public string free { get; set; }
    }

    public class SysinfoResp
    {
        public System system { get; set; }
    }

    /// <summary>
    /// Inside the Meltalix.Shared.Data.Dto namespace the simple name System resolves to this class,
    /// so code there that needs the BCL namespace must write global::System.
    /// </summary>
    public class System
    {
        public Information information { get; set; }
    }

    #endregion sysinfo

    #region port_status

    public class PortStatus
    {
        public int port { get; set; }
        public string link { get; set; }
        public string media { get; set; }
        public int speed { get; set; }
        public int olink { get; set; }
    }

    public class PortStatusResp
    {
        public bool config_unsaved { get; set; }
        public string battery_status { get; set; }
        /// <summary>
        /// Starting as an empty list lets loops over ports run without a null check when the reply
        /// omits data.
        /// </summary>
        public List<PortStatus> data { get; set; } = new();
    }

    #endregion port_status

    #region poe_status

    public class Poe
    {
        public string pd_class { get; set; }
        public string priority { get; set; }
        public string port_status { get; set; }
        public int power_allocate { get; set; }
        public int power_used { get; set; }
        public int current_used { get; set; }
    }

    public class MainPoe
    {
        [DisplayName("Total power allocate")]
        [Name("Total power allocate")]
        public int total_power_allocate { get; set; }

        [DisplayName("Total power used")]
        [Name("Total power used")]
        public int total_power_used { get; set; }

        [DisplayName("Total current used")]
        [Name("Total current used")]
        public int total_current_used { get; set; }
    }

    public class PoEPort
    {
        public int id { get; set; }
        public Poe poe { get; set; }
    }

    /// <summary>
    /// Switch-wide totals sit in poe and per-port entries in ports, and each per-port Poe has
    /// power_allocate, power_used and current_used fields matching the totals' names.
    /// </summary>
    public class PoEStatusResp
    {
        public MainPoe poe { get; set; }
        public List<PoEPort> ports { get; set; }
    }

    #endregion poe_status

    #region ip_address

    public class Interface
    {
        public int vid { get; set; }
        public Ipv4 ipv4 { get; set; }
        public Ipv6 ipv6 { get; set; }
    }

    public class Ip
    {
        public List<Interface> interfaces { get; set; }
    }

    public class Ipv4
    {
        public bool dhcp { get; set; }
        public int fallback { get; set; }
        public string dhcp_addr { get; set; }
        public string static_addr { get; set; }
        /// <summary>
        /// The mask is carried as an integer, not a dotted string.
        /// </summary>
        public int static_mask { get; set; }
    }

    public class Ipv6
    {
        public string static_addr { get; set; }
        public int static_mask { get; set; }
    }

    public class PoEIPAddressResp
    {
        public IPSystem system { get; set; }
    }

    public class IPSystem
    {
        public Ip ip { get; set; }
    }

    #endregion ip_address

    #region switch_redirect

    public class PoESwitchRedirectResp
    {
        public string redirect_url { get; set; }
    }

    #endregion switch_redirect

    #region device_list_table

    /// <summary>
    /// Under CsvHelper's default mapping, properties without a Name attribute, such as status and
    /// rx_rate, use their property name as the CSV header.
    /// </summary>
    public class PoETableDevice
    {
        [DisplayName("Poe used")]
        [Name("Poe used")]
        public int poe_used { get; set; }
        public string status { get; set; }

        [DisplayName("Device Type")]
        [Name("Device Type")]
        public string device_type { get; set; }

        [DisplayName("Model")]
        [Name("Model")]
        public string model_name { get; set; }
        
        public string device_name { get; set; }
        
        [DisplayName("MAC")]
        [Name("MAC")]
        public string mac { get; set; }

        [DisplayName("IP")]
        [Name("IP")]
        public string ip_addr { get; set; }
        public int rx_rate { get; set; }
        
        [DisplayName("Port")]
        [Name("Port")]
        public int port_no { get; set; }
        public int link_partner_port_no { get; set; }

        /// <summary>
        /// Each event keeps date and time as separate strings. number_of_alarm_events is sent
        /// alongside this list, and nothing here computes it from the list.
        /// </summary>
        public List<Event> events { get; set; }
        public int number_of_alarm_events { get; set; }

        /// <summary>
        /// The Speed column comes from the link string, not from the numeric speed property below.
        /// </summary>
        [DisplayName("Speed")]
        [Name("Speed")]
        public string link { get; set; }
        public string media { get; set; }
        public int speed { get; set; }
        public int olink { get; set; }
        public bool extendMode { get; set; }
    }

    /// <summary>
    /// One switch's table holds its MAC, address and name plus the devices listed under it, and a
    /// PoEDevListTableResp can hold several such tables.
    /// </summary>
    public class DeviceListTable
    {
        public string switch_mac { get; set; }
        public List<PoETableDevice> device_list { get; set; }
        public string switch_addr { get; set; }
        public string device_name { get; set; }
    }

    public class Event
    {
        public string date { get; set; }
        public string time { get; set; }
        public string message { get; set; }
    }

    public class PoEDevListTableResp
    {
        public List<DeviceListTable> device_list_table { get; set; }
    }

    #endregion device_list_table

    #region topology

    public class TopologyChangeRequest
    {
        public TopologyChange topology_change { get; set; }
    }

    /// <summary>
    /// mac is sent as a string next to cmdtype, a TopologyChangeCMD value from the Models
    /// namespace, and the enum's wire form depends on how the serializer writes enums.
    /// </summary>
    public class TopologyChange
    {
        public string mac { get; set; }

        public TopologyChangeCMD cmdtype { get; set; }
    }

    public class TopologyChangeResponse
    {
        /// <summary>
        /// The reply is a single data string, with no status code modelled.
        /// </summary>
        public string data { get; set; }
    }

    #endregion topology
}
