/*
 * Flattens a PoE history entry into one CSV line. The nested information, status and device table
 * are rendered as strings. "--", zero ram or an empty cell stand in when a part is null or empty.
 */
using CsvHelper.Configuration.Attributes;
using Meltalix.Shared.Data.Dto;
using Newtonsoft.Json;
using System.ComponentModel;

namespace HealthMonitor.LocalStorage.Models
{
    public class PoEInfoHistoryCSV
    {
        [Format("yyyy/MM/dd HH:mm:ss")]
        [DisplayName("Time")]
        [Name("Time")]
        public DateTime CreatedAt { get; set; }
        [DisplayName("Status")]
        [Name("Status")]
        [BooleanTrueValues("ONLINE")]
        [BooleanFalseValues("OFFLINE")]
        public bool isOnline { get; set; }
        [DisplayName("Memory usage")]
        [Name("Memory usage")]
        public string ram { get; set; }
        [DisplayName("CPU usage")]
        [Name("CPU usage")]
        public string cpu_load { get; set; } = "0 %";
        [DisplayName("Power usage")]
        [Name("Power usage")]
        public string powerUsage { get; set; }
        [DisplayName("Total current used")]
        [Name("Total current used")]
        public string total_current_used { get; set; }
        [DisplayName("Status on device")]
        [Name("Status on device")]
        public string TableDevices { get; set; }

        public PoEInfoHistoryCSV(PoEInfoHistory infoHistory)
        {
            CreatedAt = infoHistory.CreatedAt;
            isOnline = infoHistory.isOnline;
            cpu_load = infoHistory.informationHistory?.cpu_load;
            if (infoHistory.informationHistory?.ram != null)
            {
                // For example, free 100 and total 512 give "Free : 100 /Total : 512".
                ram = "Free : " + infoHistory.informationHistory.ram.free + " /Total : " + infoHistory.informationHistory.ram.total;
            }
            else
            {
                ram = "Free : 0 /Total : 0";
            }
            if (infoHistory.statusHistory != null)
            {
                // Power values are divided by 10. For example, total_power_used 125 and
                // total_power_allocate 3000 give "12.5 W/ 300 W". Current is written unscaled.
                powerUsage = (infoHistory.statusHistory.poe.total_power_used / 10.0) + " W/ " + (infoHistory.statusHistory.poe.total_power_allocate / 10.0) + " W";
                total_current_used = infoHistory.statusHistory.poe.total_current_used + " [mA]";
            }
            else
            {
                powerUsage = "--";
                total_current_used = "--";
            }
            // The device table is serialized as one JSON string in a single CSV cell. An empty
            // table leaves the cell empty.
            if (infoHistory.TableDevices.Any())
            {
                TableDevices = JsonConvert.SerializeObject(infoHistory.TableDevices);
            }
            else
            {
                TableDevices = "";
            }
        }
    }
}
