/*
 * Stores device snapshots and shapes them for CSV export. DeviceHistory is the row that SqlSugar
 * and Entity Framework persist. Its RecordingModes and DeviceStats are kept as JSON columns.
 * Several of its properties are marked SqlSugar IsIgnore and live only in memory.
 * DeviceHistoryCSVData is built from a DeviceHistory row and used for the export. It turns the
 * recording flag and the mode list into display strings, so the CSV shows text instead of raw
 * values or a nested list.
 */
using System;
using System.Collections.Generic;
using Meltalix.Shared.Data.Dto;
using SqlSugar;
using CsvHelper.Configuration.Attributes;
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.ServiceAPILib.Util;

namespace HealthMonitor.LocalStorage.Models
{
    /// <summary>
    /// Composite index on device and time, with time descending, so that the newest rows per
    /// nodeUID are read first.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Index(nameof(nodeUID), nameof(CreatedAt), IsDescending = new[] { false, true })]
    [Table("DeviceHistory")]
    public class DeviceHistory
    {
        // Identity key assigned by the database. CsvHelper skips it, so it never appears in the
        // CSV.
        [Ignore]
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [Key]
        public int Id { get; set; }

        [Ignore]
        [Name("SDK reference")]
        [DisplayName("SDK reference")]
        public string? nodeUID { get; set; }

        // CsvHelper Index(0, -1) pins Time as the first CSV column, whatever order the properties
        // are declared in.
        [DisplayName("Time")]
        [Name("Time")]
        [Format("yyyy/MM/dd HH:mm:ss")]
        [CsvHelper.Configuration.Attributes.Index(0, -1)]
        public DateTime CreatedAt { get; set; }

        // CsvHelper writes and reads this bool as ONLINE or OFFLINE rather than True or False.
        [DisplayName("Status")]
        [Name("Status")]
        [BooleanTrueValues("ONLINE")]
        [BooleanFalseValues("OFFLINE")]
        public bool connected { get; set; }

        [DisplayName("Name")]
        [Name("Name")]
        public string? name { get; set; }

        [DisplayName("Model name")]
        [Name("Model name")]
        public string? modelName { get; set; }

        [DisplayName("IP")]
        [Name("IP")]
        public string? ip { get; set; }

        // Has no CSV attributes, so it is exported under the header "port".
        public int port { get; set; }

        // Ignore keeps this property out of DeviceHistory CSVs even though it carries a converter.
        // DeviceHistoryCSVData exports it instead.
        [DisplayName("Recording")]
        [Name("Recording")]
        [Ignore]
        [CsvHelper.Configuration.Attributes.TypeConverter(typeof(RecordingStatusConverter<string>))]
        public string? isRecording { get; set; }

        [DisplayName("Version")]
        [Name("Version")]
        public string? version { get; set; }

        [Ignore]
        public DateTime? UpdatedAt { get; set; }

        // SqlSugar serializes this object to JSON in a single column.
        [SugarColumn(IsJson = true)]
        public DeviceExtendInfo? DeviceStats { get; set; }

        [DisplayName("Recording Modes")]
        [Name("Recording Modes")]
        [SugarColumn(IsJson = true)]
        public List<RecordingMode> RecordingModes { get; set; } = new List<RecordingMode>();

        // Computed from CreatedAt, with the seconds and sub-seconds dropped. For example,
        // 10:42:37.5 gives 10:42:00. The result has DateTimeKind Unspecified, because that
        // DateTime constructor sets no kind. Both ORMs' ignore attributes keep it out of SqlSugar,
        // and the CSV ignore keeps it out of the export.
        [Ignore]
        [SugarColumn(IsIgnore = true)]
        public DateTime CreateAtMin { get { 
                return new DateTime(this.CreatedAt.Year, this.CreatedAt.Month, this.CreatedAt.Day, this.CreatedAt.Hour, this.CreatedAt.Minute, 0); 
            } 
        }

        // This property and the ones down to nVRInfoHistory are in-memory only for SqlSugar and
        // for CSV. Filling them is left to the callers.
        [Ignore]
        [SugarColumn(IsIgnore = true)]
        public string? serverType { get; set; }

        [Ignore]
        [SugarColumn(IsIgnore = true)]
        public string? deviceType { get; set; }

        [Ignore]
        [SugarColumn(IsIgnore = true)]
        public bool? isLinuxNVR { get; set; }

        [Ignore]
        [SugarColumn(IsIgnore = true)]
        public string? mac { get; set; }

        [DisplayName("NVR Status")]
        [Name("NVR Status")]
        [Ignore]
        [SugarColumn(IsIgnore = true)]
        public NVRInfoHistory? nVRInfoHistory { get; set; }
    }

    /// <summary>
    /// Export shape for a device row. RecordingModes is ignored in the CSV, and
    /// displayRecordingModes carries the same list as display text.
    /// </summary>
    public class DeviceHistoryCSVData {
        [Ignore]
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        [Key]
        public int Id { get; set; }

        [Ignore]
        [Name("SDK reference")]
        [DisplayName("SDK reference")]
        public string? nodeUID { get; set; }

        [DisplayName("Time")]
        [Name("Time")]
        [Format("yyyy/MM/dd HH:mm:ss")]
        [CsvHelper.Configuration.Attributes.Index(0, -1)]
        public DateTime CreatedAt { get; set; }

        [Ignore]
        public DateTime? UpdatedAt { get; set; }

        [DisplayName("Name")]
        [Name("Name")]
        public string? name { get; set; }

        [DisplayName("Model name")]
        [Name("Model name")]
        public string? modelName { get; set; }

        [DisplayName("Status")]
        [Name("Status")]
        [BooleanTrueValues("ONLINE")]
        [BooleanFalseValues("OFFLINE")]
        public bool connected { get; set; }

        [DisplayName("IP")]
        [Name("IP")]
        public string? ip { get; set; }

        public int port { get; set; }

        [DisplayName("Recording")]
        [Name("Recording")]
        [CsvHelper.Configuration.Attributes.TypeConverter(typeof(RecordingStatusConverter<string>))]
        public string? isRecording { get; set; }

        [Ignore]
        [SugarColumn(IsJson = true)]
        public List<RecordingMode> RecordingModes { get; set; } = new List<RecordingMode>();

        [DisplayName("Recording Modes")]
        [Name("Recording Modes")]

        public string? displayRecordingModes { get; set; }

        /// <summary>
        /// Copies the stored fields and converts the recording fields to display strings.
        /// DeviceStats, modelName-related extras such as version, and the in-memory fields are not
        /// copied.
        /// </summary>
        public DeviceHistoryCSVData(DeviceHistory deviceHistory)
        {
            this.Id = deviceHistory.Id;
            this.nodeUID = deviceHistory.nodeUID;
            this.name = deviceHistory.name;
            this.modelName = deviceHistory.modelName;
            this.connected = deviceHistory.connected;
            this.ip = deviceHistory.ip;
            this.port = deviceHistory.port;
            // isRecording is turned into its display name here, and RecordingStatusConverter then
            // formats it again on output.
            this.isRecording = VSSHelper.GetRecordingDisplayName(deviceHistory.isRecording);
            this.CreatedAt = deviceHistory.CreatedAt;
            this.UpdatedAt = deviceHistory.UpdatedAt;
            // Assigns the same list reference, so changes to either object's RecordingModes show
            // in both.
            this.RecordingModes = deviceHistory.RecordingModes;
            this.displayRecordingModes = VSSHelper.GetDisplayReocrdingMode(deviceHistory.RecordingModes);
        }
    }
}
