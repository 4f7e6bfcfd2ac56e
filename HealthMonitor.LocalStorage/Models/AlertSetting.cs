/*
 * Holds the four alert switches that updateAlertSetting copies onto the stored notification
 * setting row.
 */
using SqlSugar;

namespace HealthMonitor.LocalStorage.Models
{
    public class AlertSetting
    {
        public bool CPUStatus { get; set; }
        public bool SMARTStatus { get; set; }
        public bool ConnectStatus { get; set; }
        public bool LoginStatus { get; set; }
    }
}
