/*
 * Holds the last known connection and health snapshot of one on-premises service, keyed in MongoDB
 * by device id, and parses it from JSON through FromJson with the shared Converter settings.
 * Statistics groups camera and server figures under separate JSON and BSON names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;

namespace HealthMonitor.Shared.Persistence.Models
{
    public class ServiceConnection
    {
        /// <summary>
        /// The device id is the MongoDB document key, kept as a string, and is read from JSON under
        /// the lowercase name "deviceId".
        /// </summary>
        [JsonPropertyName("deviceId")]
        [BsonRepresentation(MongoDB.Bson.BsonType.String)]
        [BsonId]
        public string DeviceId { get; set; }

        /// <summary>
        /// Not written to MongoDB, so this value exists only in memory or in JSON; the same holds
        /// for OrganizationId below.
        /// </summary>
        [BsonIgnore]
        public string? SiteId { get; set; }

        [BsonIgnore]
        public string? OrganizationId { get; set; }

        /// <summary>
        /// 連線指令執行者的版本
        /// </summary>
        [JsonPropertyName("CallerVersion")]
        public string? CallerVersion { get; set; }

        [JsonPropertyName("MachineUUID")]
        public string? MachineUUID { get; set; }

        [JsonPropertyName("Connected")]
        public bool Connected { get; set; }

        /// <summary>
        /// 建立連線的時間
        /// </summary>
        [JsonPropertyName("CreateTime")]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// These three have no JSON name attribute, so their JSON names come from the property
        /// names as the serializer options treat them.
        /// </summary>
        public List<string>? IpAddressList { get; set; }
        public List<string>? MacAddressList { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// 上次裝置心跳上傳報告時間
        /// </summary>
        [JsonPropertyName("HealthCheckTime")]
        public DateTime? HealthCheckTime { get; set; }

        [JsonPropertyName("LastOnlineTime")]
        public DateTime? LastOnlineTime { get; set; }

        [JsonPropertyName("ModelName")]
        public string? ModelName { get; set; }

        [JsonPropertyName("Name")]
        public string? Name { get; set; }

        [JsonPropertyName("RemoteAccess")]
        public RemoteAccess? RemoteAccess { get; set; }

        [JsonPropertyName("ServiceType")]
        public string? ServiceType { get; set; }

        [JsonPropertyName("ServiceVersion")]
        public string? ServiceVersion { get; set; }

        [JsonPropertyName("Statistics")]
        public Statistics? Statistics { get; set; }

        [JsonPropertyName("Status")]
        public ServiceStatus? Status { get; set; }

        [JsonPropertyName("SubDevices")]
        public List<SubDevice>? SubDevices { get; set; }
        /// <summary>
        /// Returns what System.Text.Json produces for the text: a JSON null literal gives null
        /// rather than an instance, and malformed input throws.
        /// </summary>
        public static ServiceConnection FromJson(string json) => JsonSerializer.Deserialize<ServiceConnection>(json, Converter.Settings);
    }


    public class Statistics
    {
        /// <summary>
        /// JSON uses lowercase "camera" and "server" while MongoDB stores "Camera" and "Server", so
        /// a rename must update both attributes together.
        /// </summary>
        [JsonPropertyName("camera")]
        [BsonElement("Camera")]
        public CameraStatistics? Camera { get; set; }

        [JsonPropertyName("server")]
        [BsonElement("Server")]
        public ServerStatistics? Server { get; set; }
    }
}
