/*
 * Stores one timestamped snapshot of a PoE switch: its online flag, information and status
 * histories, and per-device table entries, the last three kept as JSON columns.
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
    /// Composite index on PoESwitchId ascending and CreatedAt descending, so one switch's snapshots
    /// can be read newest first.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Index(nameof(PoESwitchId),nameof(CreatedAt), IsDescending = new[] { false, true })]
    [Table("PoEInfoHistory")]
    public class PoEInfoHistory
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }

       
        public int PoESwitchId{ get; set; }

        [SugarColumn(IsJson = true)]
        public PoEInformationHistory? informationHistory { get; set; }

        [SugarColumn(IsJson = true)]       
        public PoEStatusHistory? statusHistory { get; set; }

        [Name("Status")]
        [DisplayName("Status")]
        public bool isOnline { get; set; } = true;

        // Starts as an empty list rather than null on a new instance, so a snapshot with no
        // devices serializes as an empty JSON array.
        [SugarColumn(IsJson = true)]
        [Name("Status on device")]
        [DisplayName("Status on device")]
        public List<PoETableDevice> TableDevices { get; set; } = new List<PoETableDevice>();

        [Name("Time")]
        [DisplayName("Time")]
        [CsvHelper.Configuration.Attributes.Format("yyyy/MM/dd HH:mm:ss")]
        public DateTime CreatedAt { get; set; }

    }
}
