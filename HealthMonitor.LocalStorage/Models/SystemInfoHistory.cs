/*
 * Persisted time series of system metrics. Each row has a SystemInfoType, a name, a string value,
 * a health status and a notify status, with optional raw JSON content. CPUInfoHistory and
 * SMARTDiskInfoHistory build CSV records from these rows. hddContent is never stored and has to be
 * attached before a disk export.
 */
using SqlSugar;
using Meltalix.Shared.Data.Data;
using CsvHelper.Configuration.Attributes;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json.Linq;

namespace HealthMonitor.LocalStorage.Models
{
    /// <summary>
    /// Index on type then time, newest first, which serves reads of the latest entries of one
    /// metric type.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Index(nameof(SystemInfoType), nameof(CreatedAt), IsDescending = new[] { false, true })]
    [Table("SystemInfoHistory")]
    public class SystemInfoHistory
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [Key]
        public int Id { get; set; }

        public SystemInfoType SystemInfoType { get; set; }

        [DisplayName("Name")]
        [Name("Name")]
        public string? Name { get; set; }

        [DisplayName("Value")]
        [Name("Value")]
        public string? Value { get; set; }

        [Format("yyyy/MM/dd HH:mm:ss")]
        [DisplayName("Time")]
        [Name("Time")]
        public DateTime CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }

        [DisplayName("Status")]
        [Name("Status")]
        public HealthStatus HealthStatus { get; set; }

        // The raw JSON payload is stored as one SqlSugar JSON column.
        [SugarColumn(IsJson = true)]
        public JObject? Content { get; set; }

        // Both ORMs ignore this property, so it stays null after a database read unless code fills
        // it.
        [DisplayName("S.M.A.R.T.")]
        [Name("S.M.A.R.T.")]
        [SugarColumn(IsIgnore = true)]
        [NotMapped]
        public HDD? hddContent { get; set; }

        public NotifyStatus NotifyStatus { get; set; }
    }
}
