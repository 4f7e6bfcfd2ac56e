/*
 * Holds the PoE device's CPU load, memory and three temperature readings. CsvHelper headers are
 * set by attribute, and the temperatures keep their property names as headers.
 */
using CsvHelper.Configuration.Attributes;
using Meltalix.Shared.Data.Dto;
using System.ComponentModel;

namespace HealthMonitor.LocalStorage.Models
{
    public class PoEInformationHistory
    {
        [DisplayName("CPU usage")]
        [Name("CPU usage")]
        public string? cpu_load { get; set; }
        [DisplayName("Memory usage")]
        [Name("Memory usage")]
        public Ram? ram { get; set; }
        [DisplayName("temperature_1")]
        [Name("temperature_1")]
        public int temperature_1 { get; set; }
        [DisplayName("temperature_2")]
        [Name("temperature_2")]
        public int temperature_2 { get; set; }
        [DisplayName("temperature_3")]
        [Name("temperature_3")]
        public int temperature_3 { get; set; }
    }
}
