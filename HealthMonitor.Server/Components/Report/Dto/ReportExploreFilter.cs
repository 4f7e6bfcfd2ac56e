/*
 * Plain data holders describe one report-explore query (device or PoE switch, data kind,
 * system-info kind, health filter and an optional time window), and static lists supply the
 * selectable data and system-info kinds.
 */
using HealthMonitor.LocalStorage.Models;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Models;

namespace HealthMonitor.Server.Components.Report.Dto
{

    public class ReportExploreFilter
    {
        public VSSDevice device {  get; set; }
        // 如果用多選，筆數暴衝，效能降很快，先暫用單一
        public PoESwitch switchDevice { get; set; }

        public SystemInfoType systemInfoType { get; set; }

        public ReportDataType dataType { get; set; }

        /// <summary>
        /// 設定時間查詢。
        /// </summary>
        public ExploreTimeFilter? timeFilter { get; set; }

        public ReportDataHealthType healthType { get; set; }

        public int healthTypeValue { get; set; }

        /// <summary>
        /// Starts as an empty list, so reading it needs no null check unless a caller assigns null.
        /// </summary>
        public IEnumerable<VSSDevice> selectedDevices { get; set; } = new List<VSSDevice>();

    }

    public class ExploreFilterCollection
    {
        // ployswitch/device/system/server
        public static List<ReportDataType> types { get; set; } = new List<ReportDataType>()
        {
            ReportDataType.Server,
            ReportDataType.Device,
            ReportDataType.System,
            ReportDataType.PoESwitch
        };

        //CPU/OS
        public static List<SystemInfoType> systemInfoTypes { get; set; } = new List<SystemInfoType>()
        {
            SystemInfoType.SystemInfo,
            SystemInfoType.OS,
        };



    }



    /// <summary>
    /// Both bounds are nullable, so either end of the window may be left open.
    /// </summary>
    public class ExploreTimeFilter
    {
        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public ReportTimeFilterType TimeFilterType { get; set; }

        public ReportTimeRelativeUnitType RelativeValue { get; set; }

    }


}
