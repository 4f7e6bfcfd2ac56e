/*
 * Persisted log entry for a system event. Each entry has a node, a type, a device type, a
 * description and free-form JSON content. It is indexed by nodeUID with the newest first, and the
 * device it refers to is attached only in memory.
 */
using SqlSugar;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CsvHelper.Configuration.Attributes;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.LocalStorage.Models
{
    [Microsoft.EntityFrameworkCore.Index(nameof(nodeUID), nameof(CreatedAt), IsDescending = new[] { false, true})]
    [Table("SystemEvent")]
    public class SystemEvent
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [Key]
        public int Id { get; set; }
        public string? nodeUID { get; set; }
        public string? Type { get; set; }
        public string? DeviceType { get; set; }
        public string? Description { get; set; }
        // SqlSugar stores the JObject as JSON text in one column, so its shape is not enforced by
        // the schema.
        [SugarColumn(IsJson = true)]
        public JObject? Content { get; set; }
        [Format("yyyy/MM/dd HH:mm:ss")]
        [DisplayName("Time")]
        [Name("Time")]
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        // Ignored by both SqlSugar and Entity Framework, so it is empty after a database read
        // until a caller sets it.
        [SugarColumn(IsIgnore = true)]
        [NotMapped]
        public VSSDevice? device { get; set; }
    }
}
