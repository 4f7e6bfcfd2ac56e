/*
 * Holds the notification configuration: sender and recipient addresses, per-category alert
 * switches and daily report options. SettingRepository treats the first row of this table as the
 * only setting. It reads and updates that row in place, or inserts one when the table is empty.
 */
using CsvHelper.Configuration.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HealthMonitor.LocalStorage.Models
{
    [Table("NotifySetting")]
    public class NotifySetting
    {

        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }

        /// <summary>
        /// SettingRepository does not check these validation attributes, and its default rows carry
        /// an empty Sender.
        /// </summary>
        [Name("Sender")]
        [DisplayName("Sender")]
        [Required]
        [EmailAddress]
        public string Sender { get; set; }

        [Name("Recipient")]
        [DisplayName("Recipient")]
        [Required]
        public string Recipient { get; set; }

        [Name("CCRecipient")]
        [DisplayName("CCRecipient")]
        public string CCRecipient { get; set; }

        [Name("CPUStatus")]
        [DisplayName("CPUStatus")]
        public bool CPUStatus { get; set; }

        [Name("SMARTStatus")]
        [DisplayName("SMARTStatus")]
        public bool SMARTStatus { get; set; }

        [Name("ConnectStatus")]
        [DisplayName("ConnectStatus")]
        public bool ConnectStatus { get; set; }

        [Name("LoginStatus")]
        [DisplayName("LoginStatus")]
        public bool LoginStatus { get; set; }

        /// <summary>
        /// updateAlertSetting leaves this unchanged because it copies only the four switches above;
        /// only UpdateNotifySetting, which writes the whole object, sets it.
        /// </summary>
        [Name("RecordingError")]
        [DisplayName("RecordingError")]
        public bool RecordingError { get; set; }

        [System.ComponentModel.DisplayName("Time")]
        [Name("Time")]
        [CsvHelper.Configuration.Attributes.Format("yyyy/MM/dd HH:mm:ss")]
        public DateTime CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Like RecordingError, this stays false on rows the repository creates through
        /// updateAlertSetting or updateSMTPSetting.
        /// </summary>
        public bool DailyReportEnabled { get; set; }

        /// <summary>
        /// Comma-separated hours of the day, e.g. "7,19".
        /// </summary>
        public string DailyReportHours { get; set; }

        /// <summary>
        /// Addresses separated by ';'.
        /// </summary>
        public string DailyReportRecipient { get; set; }



    }
}
