/*
 * Wraps one device's info and status records, derives connection, authorization and
 * HTTP-versus-HTTPS flags from them, and converts the device to a JSON object, back from one, and
 * into a VSSDevice. ToVSSDevice reads the connected and isHttp properties, so its connected and
 * port values follow the rules in those getters.
 */
using Newtonsoft.Json.Linq;

namespace Meltalix.Shared.Data.Data;

public class DMDevice
{
    public DMDeviceInfo device_info { get; set; }
    public DMDeviceStatus device_status { get; set; }
    public string id { get; set; }
    public string deviceType { get; set; }
    /// <summary>
    /// True only when a status exists, connect_status is not "Unreachable", and auth_status is
    /// "Authorized"; an Authorized device with any other connect_status, including null, counts as
    /// connected.
    /// </summary>
    public bool connected
    {
        get
        {
            if (device_status == null)
                return false;
            if (device_status.connect_status == "Unreachable")
                return false;
            return device_status.auth_status == "Authorized";
        }
    }
    public bool authorized
    {
        get
        {
            if (device_status == null)
                return false;
            return device_status.auth_status == "Authorized" ? true : false;
        }
    }
    /// <summary>
    /// A positive d_http wins. Otherwise a positive d_https gives false, and with both zero or
    /// negative it falls back to true. Example: d_http 0 and d_https 443 gives false, so
    /// ToVSSDevice uses port 443.
    /// </summary>
    public bool isHttp
    {
        get
        {
            if (device_info.d_http > 0 )
                return true;

            if (device_info.d_https > 0)
                return false;

            return true;
        }
    }
    /// <summary>
    /// Writes deviceType, plus device_info and device_status when they are present. id is not
    /// written, and the status copy has its password property removed.
    /// </summary>
    public JObject ToJObject()
    {
        var jObject = new JObject();
        jObject.Add("deviceType", deviceType);
        if (device_info != null)
        {
            jObject.Add("device_info", JObject.FromObject(device_info));
        }
        if (device_status != null)
        {
            var subDeviceStatus = JObject.FromObject(device_status);
            subDeviceStatus.Remove("password");
            jObject.Add("device_status", subDeviceStatus);
        }

        return jObject;
    }
    /// <summary>
    /// Instance method that ignores this and builds a new object. id is not restored, and a missing
    /// key leaves the matching property null.
    /// </summary>
    public DMDevice FromJObject(JObject jObject)
    {
        if (jObject == null)
            return null;
        return new DMDevice
        {
            deviceType = jObject["deviceType"]?.ToString(),
            device_info = jObject["device_info"]?.ToObject<DMDeviceInfo>(),
            device_status = jObject["device_status"]?.ToObject<DMDeviceStatus>()
        };
    }
    /// <summary>
    /// port follows isHttp, so a device with neither port set gets d_http, which is 0.
    /// </summary>
    public VSSDevice ToVSSDevice()
    {
        var d = new VSSDevice
        {
            brand = "MELTALIX",
            connected = connected,

            nodeUID = id,            
        };

        if (device_info != null)
        {
            d.ip = device_info.d_ip;
            d.model = device_info.d_model;
            d.name = device_info.d_camname;
            d.version = device_info.d_fw;
            d.mac = device_info.d_mac;
            d.port = isHttp ? device_info.d_http : device_info.d_https;
        }
        if(device_status != null)
        {
            d.user = device_status.acc;
            d.password = device_status.password;
        }

        return d;
    }
}
