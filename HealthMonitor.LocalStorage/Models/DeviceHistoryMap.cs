/*
 * CsvHelper map for DeviceHistoryCSVData: every property is auto-mapped, then isRecording is
 * overridden to read through RecordingStatusConverter as Yes or No.
 */
using CsvHelper.Configuration;
using HealthMonitor.LocalStorage.Models;
using System.Globalization;

namespace HealthMonitor.LocalStorage.Models
{
    public sealed class DeviceHistoryMap : ClassMap<DeviceHistoryCSVData>
    {
        public DeviceHistoryMap()
        {
            AutoMap(CultureInfo.InvariantCulture);
            Map(m => m.isRecording).TypeConverter<RecordingStatusConverter<string>>();
        }
    }
}
