/*
 * Records one notification event: its event type, a string key naming the source within that type,
 * a health status, timestamps exported in yyyy/MM/dd HH:mm:ss, and free-form JSON content.
 */
using CsvHelper.Configuration.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Meltalix.Shared.Data.Dto;

namespace HealthMonitor.LocalStorage.Models
{
    [Table("NotifyHistory")]
    public class NotifyHistory
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }

        public EventType EventType { get; set; }

        /// <summary>
        /// For S.M.A.R.T. events SettingRepository builds this key as group_letter_hdd, and lookups
        /// match it exactly together with EventType.
        /// </summary>
        public string EventKey { get; set; }
      
        [DisplayName("Status")]
        [Name("Status")]
        public HealthStatus HealthStatus { get; set; }

        [System.ComponentModel.DisplayName("Time")]
        [Name("Time")]
        [CsvHelper.Configuration.Attributes.Format("yyyy/MM/dd HH:mm:ss")]
        public DateTime CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Stored as a JSON column; null is allowed.
        /// </summary>
        [SugarColumn(IsJson = true)]
        public JObject? Content { get; set; }



    }
}
