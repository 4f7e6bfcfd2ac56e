/*
 * Request bodies for signing in and for refreshing a token, plus the Error shape that responses
 * such as DeviceItem carry.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
namespace HealthMonitor.Shared.Persistence.Http
{
    class Auth
    {
    }
    public class AuthenticateRequest
    {
        public string Email { get; set; }

        /// <summary>
        /// Defaults to an empty string rather than null; CheckOrganization defaults to true.
        /// </summary>
        public string Password { get; set; } = "";

        public bool CheckOrganization { get; set; } = true;
    }
    public class Error
    {
        public int code { get; set; }

        public string detail { get; set; }

        public string requestId { get; set; }

        public DateTime timestamp { get; set; }
    }
    public class RefreshTokenRequest
    {
        public string token { get; set; }
    }
}
