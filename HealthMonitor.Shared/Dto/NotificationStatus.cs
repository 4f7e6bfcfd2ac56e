/*
 * Notification states numbered as distinct powers of two, with None as zero.
 */
namespace HealthMonitor.Shared.Dto;

public enum NotificationStatus {

    None = 0,

    Changed = 1,  

    Healthy = 2,

    Normal = 4, // Initial State

    Unhealthy = 8 , // Abnormal Status

    StatusChange = 16,

    Recover = 32,

    Offline = 64,

    
}
