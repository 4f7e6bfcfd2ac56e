/*
 * Stores one timestamped snapshot of a node's state: its online flag, plus response statistics
 * kept as a JSON column, with CSV export labels on the status and time.
 */
using CsvHelper.Configuration.Attributes;
using Microsoft.EntityFrameworkCore;
using SqlSugar;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Meltalix.Shared.Data.Dto;

namespace HealthMonitor.LocalStorage.Models
{
    /// <summary>
    /// Composite index on nodeUID ascending then CreatedAt descending, so one node's snapshots can
    /// be read newest first.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Index(nameof(nodeUID), nameof(CreatedAt), IsDescending = new[] { false, true })]
    [Table("NVRInfoHistory")]
    public class NVRInfoHistory
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }

        public string nodeUID { get; set; }

        [SugarColumn(IsJson = true)]
        public NVRRespStats? respStats { get; set; }

        [Name("Status")]
        [DisplayName("Status")]
        public bool isOnline { get; set; } = true;

        [Name("Time")]
        [DisplayName("Time")]
        [CsvHelper.Configuration.Attributes.Format("yyyy/MM/dd HH:mm:ss")]
        public DateTime CreatedAt { get; set; }

        // Not stored or exported; truncates CreatedAt to the minute, e.g. 10:42:37 becomes
        // 10:42:00, and the result has an unspecified DateTime Kind.
        [Ignore]
        [SugarColumn(IsIgnore = true)]
        public DateTime CreateAtMin
        {
            get { return new DateTime(CreatedAt.Year, CreatedAt.Month, CreatedAt.Day, CreatedAt.Hour, CreatedAt.Minute, 0); }
        }
        public DateTime? UpdatedAt { get; set; }

    }
}
