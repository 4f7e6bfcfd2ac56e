/*
 * Data shapes for adding an OBM service. The request carries a machine UUID, an agent version and
 * a service type, and the response echoes the machine UUID with device, site and organization ids.
 * The file also holds a device entry that can carry an Error, a remote-access setting with an frp
 * URL, and a message-only exception.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
namespace HealthMonitor.Shared.Persistence.Http
{
    class HMCService
    {
    }
    public class AddOBMServiceRequest
    {
        public string machineUUID { get; set; }
        public string agentVersion { get; set; }
        /// <summary>
        /// Defaults to DEVICEMANAGER, the same text that ServerTypeConverter maps to
        /// ServerType.Devicemanager; the setter accepts any other string.
        /// </summary>
        public string serviceType { get; set; } = "DEVICEMANAGER";
    }
    // [AddOBMServiceResponse]
    public class AddOBMServiceResponse
    {
        /// <summary>machine UUID</summary>
        public string machineUUID { get; set; }
        /// <summary>deviceId</summary>
        public string deviceId { get; set; }
        /// <summary>site id</summary>
        public string siteId { get; set; }
        /// <summary>organization id</summary>
        public string organizationId { get; set; }
        public string serviceType { get; set; }
    }
    /// <summary>
    /// error uses the Error shape declared next to AuthenticateRequest, carrying a code, a detail,
    /// a request id and a timestamp.
    /// </summary>
    public class DeviceItem
    {
        /// <summary>MAC Address</summary>
        public string mac { get; set; }
        /// <summary>
        /// this device is whose.
        /// </summary>
        public string organizationID { get; set; }
        /// <summary>
        /// the site this device is in.
        /// </summary>
        public string siteId { get; set; }

        /// <summary>error response</summary>
        public Error error { get; set; }
    }
    public class HMCServiceRemoteAccess
    {
        public bool enable { get; set; }
        public string frpUrl { get; set; }
    }
    public class HMCServiceException : Exception
    {
        public HMCServiceException(string message) : base(message)
        {
        }
    }
}
