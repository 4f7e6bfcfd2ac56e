/*
 * Plain data shapes for a device manager HTTP API: a login request and its code/data reply, device
 * queries, task requests over lists of device ids, debug-info export, local upload and config
 * upload requests, a task status record, and server configuration settings. The classes hold no
 * logic. Callers fill a request object and serialize it, then deserialize replies into the
 * matching response class. List properties start as empty lists through collection expressions, so
 * a freshly built request carries empty arrays rather than null.
 */
using CsvHelper.Configuration.Attributes;

namespace Meltalix.Shared.Data.Data
{
    public class DeviceManagerResp
    {
    }
    public class DMLoginResq
    {
        public string email { get; set; }
        public string pass { get; set; }
    }

    public class DMLoginResp
    {
        public int code { get; set; }
        public string data { get; set; }
    }

    public class DMDeviceResq
    {
        public int count { get; set; }
        public string id { get; set; }
        public int start { get; set; }
    }

    public class DMTaskRequest
    {
        public string id { get; set; }
        /// <summary>
        /// Starting as an empty list lets callers call Add without a null check, and the other list
        /// properties in this file work the same way.
        /// </summary>
        public List<string> devices { get; set; } = [];
        public string type { get; set; }
    }

    public class DMExportDebugInfoReq
    {
        public string id { get; set; }
        public string storepath { get; set; }
        public string tid { get; set; }
        public List<string> devices { get; set; } = [];
        public List<string> file_types { get; set; } = [];
    }

    public class DMLocalUploadFWReq
    {
        public string id { set; get; }
        public string local { set; get; }
        public string localn { set; get; }

        public string tid { set; get; }
        public List<string> devices { get; set; } = [];
    }

    public class DMUploadConfigReq
    {
        public string id { set; get; }
        public List<string> device_ids { get; set; } = [];


        public string tid { set; get; }
    }


    public class DMTask
    {
        public string actinfo { get; set; }
        public string cgi { get; set; }
        /// <summary>
        /// complete is the only numeric field in DMTask; progress and state arrive as strings and
        /// nothing here parses them.
        /// </summary>
        public int complete { get; set; }
        public string ids { get; set; }
        public string initm { get; set; }
        public string progress { get; set; }
        public string state { get; set; }
        public string tid { get; set; }
        public string type { get; set; }
        public string user { get; set; }

        public string responseToken { get; set; }
    }

    public class DMConfigReq
    {
        public string id { get; set; }
    }

    public class DMConfig
    {
        public int log_keepdays { get; set; }
        public bool nf_alarms { get; set; }
        public bool nf_tasks { get; set; }
        public bool rp_auto { get; set; }
        public int rp_keepnum { get; set; }
        public string server_name { get; set; }
        public string server_version { get; set; }
        public int svr_fw_upload_limit { get; set; }
        public bool svr_fw_upload_limit_enabled { get; set; }
        public string sys_lang { get; set; }
        public string ui_lang { get; set; }
    }

    public class DMDeviceResp
    {
        public int code { get; set; }
        public string data { get; set; }
        public string description { get; set; }
    }
}
