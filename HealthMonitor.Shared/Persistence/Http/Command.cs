/*
 * Declares an internal Command type that has no members.
 */
using HealthMonitor.Shared.Persistence.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace HealthMonitor.Shared.Persistence.Http
{
    internal class Command
    {
    }
}
