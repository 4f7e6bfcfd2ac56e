/*
 * Maps a site to the ids of its devices. SiteId is the MongoDB document id, stored as a string,
 * and Newtonsoft.Json names it SiteId.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
namespace HealthMonitor.Shared.Persistence.Models
{
    public class SiteDevices
    {
        [BsonId]
        [BsonRepresentation(BsonType.String)]
        [BsonElement("SiteId")]
        [JsonProperty("SiteId")]
        public string SiteId { get; set; }
        public List<string> DeviceIdList { get; set; }
    }
}
