/*
 * Read state of a notification, stored as an integer with Unread as zero.
 */
namespace HealthMonitor.LocalStorage.Models
{
    public enum NotifyStatus
    {
        Unread = 0,
        Read = 1
    }
}
