/*
 * Data shapes for agent configuration, read and written with System.Text.Json. The lower-case
 * property names become the JSON keys as written unless a naming policy is set.
 * HMAAgentConfigGroup wraps a list of per-agent connection settings.
 */
using System.Text.Json.Serialization;

namespace HealthMonitor.AWS.Service.Data
{
    public class RoleAnywhereRole
    {
        public string roleArn { get; set; }
        public string trustAnchorArn { get; set; }
        public string profileArn { get; set; }
    }


    public class HMAConnectionConfig
    {
        public string deviceId { get; set; }
        public string machineUUID { get; set; }
        public bool enableRemoteAccess { get; set; }
        /// <summary>
        /// The key is left out only when env is null. Because env defaults to "dev", it is written
        /// unless code sets it to null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string env { get; set; } = "dev";
        public string serviceType { get; set; } = "DEVICEMANAGER";
    }

    public class HMAAgentConfigGroup
    {
        public List<HMAConnectionConfig> agentConnectionConfigs { get; set; }
    }
}
