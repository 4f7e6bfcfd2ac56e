/*
 * Wraps an optional task state that is left out of both JSON and BSON output when it is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace HealthMonitor.Shared.Persistence.Models
{
    public class DeviceState
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [BsonIgnoreIfNull]
        public DeviceTaskState taskState { get; set; }
    }
}
