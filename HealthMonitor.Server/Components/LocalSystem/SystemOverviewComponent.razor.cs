using HealthMonitor.Shared.Dto.SystemInfo;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Server.Components.LocalSystem
{
    /// <summary>
    /// Holds the four status groups shown together in the system overview; any of them may be null
    /// until it has been filled in.
    /// </summary>
    public class SystemOverviewData
    {
        /// <summary>
        /// CPU status
        /// </summary>
        public CPUStatus cPUStatus { get; set; }
        /// <summary>
        /// Memory status
        /// </summary>
        public MemoryStatus memoryStatus { get; set; }
        /// <summary>
        /// Operating system status
        /// </summary>
        public OperatingSystemStatus operatingSystemStatus { get; set; }
        /// <summary>
        /// Session status
        /// </summary>
        public SessionStatus sessionStatus { get; set; }
    }
}
