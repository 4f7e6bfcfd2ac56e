/*
 * CsvHelper map for DeviceHistory that keeps every property's default mapping, with no overrides,
 * built with invariant culture.
 */
using CsvHelper.Configuration;
using HealthMonitor.LocalStorage.Models;
using System.Globalization;

namespace HealthMonitor.LocalStorage.Models
{
    public sealed class StationHistoryMap : ClassMap<DeviceHistory>
    {
        public StationHistoryMap()
        {
            AutoMap(CultureInfo.InvariantCulture);
        }
    }
}
