/*
 * Carries one notification: when it happened, the HealthStatus it concerns, a type string, a
 * description text and a read flag. NotifyEventTypes and EventDescriptionTemplate supply the type
 * and the connected or disconnected descriptions for service events.
 */
using HealthMonitor.LocalStorage.Models;

namespace HealthMonitor.Shared.Dto {
    public class NotifyEvent {
        public DateTime eventTime { get; set; }
        public HealthStatus status { get; set; }
        public string eventType { get; set; }
        public string eventDescription { get; set; }
        public bool isRead { get; set; }
    }
    public class NotifyEventTypes {
         public const string HMCService = "Service";
    }
    public class EventDescriptionTemplate {
        public const string HMCServiceConnected = "Connected to MELTALIX Premium Partner Portal";
        public const string HMCServiceDisconnected = "Disconnected from MELTALIX Premium Partner Portal";
    }
}
