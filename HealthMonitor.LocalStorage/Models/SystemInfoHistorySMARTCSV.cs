/*
 * Turns disk rows of SystemInfoHistory into CSV records and rates single S.M.A.R.T. attributes.
 * SMARTDiskInfoHistory reads the hddContent already attached to the row. It joins the drive
 * letters with spaces and serializes the attribute list to JSON, and it uses "--" or an empty cell
 * when these are empty. Smart holds one attribute's readings and works out its HealthStatus from
 * IsOK and, for three IDs, from Data as well.
 */
using System;
using CsvHelper.Configuration.Attributes;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;

namespace HealthMonitor.LocalStorage.Models
{
    public class SMARTDiskInfoHistory
    {
        [Format("yyyy/MM/dd HH:mm:ss")]
        [DisplayName("Time")]
        [Name("Time")]
        public DateTime CreatedAt { get; set; }

        [DisplayName("Status")]
        [Name("Status")]
        public HealthStatus HealthStatus { get; set; }

        public string? Name { get; set; }

        [DisplayName("Driver Letters")]
        [Name("Driver Letters")]
        public string? driverLetters { get; set; }

        [DisplayName("S.M.A.R.T.")]
        [Name("S.M.A.R.T.")]
        public string? smartDisk { get; set; }

        public SMARTDiskInfoHistory(SystemInfoHistory infoHistory)
        {
            Name = infoHistory.Name;
            CreatedAt = infoHistory.CreatedAt;
            HealthStatus = infoHistory.HealthStatus;
            // hddContent is dereferenced without a check, so the caller must set it before
            // building this record. For example, letters C and D give "C D".
            if (infoHistory.hddContent.DriverLetters.Any())
            {
                driverLetters = string.Join(" ", infoHistory.hddContent.DriverLetters);
            }
            else
            {
                driverLetters = "--";
            }
            if (infoHistory.hddContent.smartList.Any())
            {
                // The whole attribute list becomes one JSON string in a single CSV cell.
                smartDisk = JsonConvert.SerializeObject(infoHistory.hddContent.smartList);
            }
            else
            {
                smartDisk = "";
            }
        }
    }

    public class Smart
    {
        public Smart() { }

        public Smart(int ID, string attributeName)
        {
            this.ID = ID;
            Attribute = attributeName;
        }

        /// <summary>
        /// False only when Current, Worst, Threshold and Data are all zero. Any one nonzero reading
        /// makes it true.
        /// </summary>
        public bool HasData
        {
            get
            {
                if (this.Current == 0 && this.Worst == 0 && this.Threshold == 0 && this.Data == 0)
                    return false;
                else
                    return true;
            }
        }

        public string? Attribute { get; set; } //屬性
        public int Current { get; set; } //現在
        public int Worst { get; set; } //最差
        public int Threshold { get; set; } //閾值
        public int Data { get; set; } //原始值
        public bool IsOK { get; set; }
        /// <summary>
        /// True only for IDs 5, 197 and 198, which switches healthStatus to the rule that also
        /// looks at Data.
        /// </summary>
        public bool customThreshold { get {
                if (ID == 5 || ID == 197 || ID == 198)
                    return true;
                return false;
            } 
        }

        /// <summary>
        /// For example, ID 197 with IsOK true and Data 3 gives Warning. The same readings with ID 9
        /// give Healthy. Any ID with IsOK false gives Unhealthy.
        /// </summary>
        public HealthStatus healthStatus { get { 
                if (customThreshold)
                {
                    // For these IDs, an attribute that is OK but has Data above 0 reports Warning;
                    // one that is not OK reports Unhealthy whatever its Data.
                    if (IsOK && Data > 0)
                        return HealthStatus.Warning;
                    if (!IsOK)
                        return HealthStatus.Unhealthy;
                    return HealthStatus.Healthy;
                }
                else
                { 
                    if (!IsOK)
                        return HealthStatus.Unhealthy;
                    return HealthStatus.Healthy;
                }
            } }
        /// <summary>
        /// Sets which rating rule applies. Unset, it is 0, which is not one of the custom IDs.
        /// </summary>
        public int ID { get; set; }
    }
}
