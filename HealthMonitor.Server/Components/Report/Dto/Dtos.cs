/*
 * Enums for report filters: the time filter mode, relative time spans, the data category and the
 * health filter. Display names provide their labels.
 */
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Server.Components.Report.Dto
{
    public enum ReportTimeFilterType
    {
        Relative,
        Absolute
    }

    public enum ReportTimeRelativeUnitType
    {
        None,
        ThirtyMinute,
        OneHour,
        ThreeHour,
        SixHour,
        TwelveHour,
        OneDay,
        TwoDay,
        SevenDay,
        Month
    }

    public enum ReportDataType
    {
        [Display(Name = "None")]
        None = 0,
        [Display(Name = "System")]
        System = 1,
        [Display(Name = "Server")]
        Server = 2,
        [Display(Name = "Device")]
        Device = 3,
        [Display(Name = "PoE Switch")]
        PoESwitch = 4,
        [Display(Name = "NVR")]
        NVR = 5
    }

    public enum ReportDataHealthType
    {
        [Display(Name = "All")]
        All = 0,
        /// <summary>
        /// The Display names differ from the member names. ONLINE is shown as Healthy and OFFLINE
        /// as Unhealthy, while the values stay 1 and 2.
        /// </summary>
        [Display(Name = "Healthy")]
        ONLINE = 1,
        [Display(Name = "Unhealthy")]
        OFFLINE = 2,
    }
}
