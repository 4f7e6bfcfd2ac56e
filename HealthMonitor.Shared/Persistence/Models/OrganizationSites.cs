/*
 * Maps one organization to the ids of its sites as a MongoDB document keyed by the organization
 * id, and also serializes it to JSON with Newtonsoft.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace HealthMonitor.Shared.Persistence.Models
{
    public class OrganizationSites
    {
        [BsonElement("OrganizationId")]
        [JsonProperty("OrganizationId")]
        [BsonId]
        [BsonRepresentation(BsonType.String)]
        public string OrganizationId { get; set; }
        public List<string> SiteIdList { get; set; }
    }
}
