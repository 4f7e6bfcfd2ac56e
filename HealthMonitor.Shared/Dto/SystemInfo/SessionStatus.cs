/*
 * Counts of open TCP and UDP connections, captioned through both Display and DisplayName for
 * whichever attribute a view reads.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Shared.Dto.SystemInfo;

public class SessionStatus {

    [Display(Name = "TCP Connections")]
    [DisplayName("TCP Connections")]
    public int TotalTCPConnections { get; set; }

    [Display(Name = "UDP Connections")]
    [DisplayName("UDP Connections")]
    public int TotalUDPConnections { get; set; }

}
