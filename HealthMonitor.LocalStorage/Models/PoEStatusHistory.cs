/*
 * Holds the PoE power readings, exported under the "Power usage" header.
 */
using CsvHelper.Configuration.Attributes;
using Meltalix.Shared.Data.Dto;
using System.ComponentModel;

namespace HealthMonitor.LocalStorage.Models
{
    public class PoEStatusHistory
    {
        [DisplayName("Power usage")]
        [Name("Power usage")]
        public MainPoe poe { get; set; }

    }
}
