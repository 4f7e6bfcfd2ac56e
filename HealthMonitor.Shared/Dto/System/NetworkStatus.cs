/*
 * Holds one network interface's state: link type, operational status, speed, MAC address and IP
 * address, alongside the per-second counters of the network interface performance data.
 * NetworkUsagePercent derives a load figure from the byte total and Speed on each read, so it is
 * never stored.
 */
using System.Net.NetworkInformation;

namespace HealthMonitor.Shared.Dto.System
{
    public class NetworkStatus
    {

        public NetworkInterfaceType InterfaceType { get; set; }

        public OperationalStatus OperationalStatus { get; set; }

        public long Speed { get; set; }

        public string MacAddress { get; set; }


        // -------- Performance Counters: Network Interface --------

        public string Name { get; set; }

        public ulong BytesReceivedPersec { get; set; }
        public ulong BytesSentPersec { get; set; }
        public ulong BytesTotalPersec { get; set; }

        public ulong CurrentBandwidth { get; set; }

        public double OutputQueueLength { get; set; }

        public double PacketsOutboundErrors { get; set; }
        public double PacketsOutboundDiscarded { get; set; }

        public double PacketsReceivedErrors { get; set; }

        public double PacketsPersec { get; set; }
        public double PacketsReceivedPersec { get; set; }
        public double PacketsSentPersec { get; set; }

        public double Timestamp_Object { get; set; }
        public double Timestamp_PerfTime { get; set; }
        public double Timestamp_Sys100NS { get; set; }
        public string IpAddress { get; set; }


        /// <summary>
        /// Network usage (%) based on BytesTotalPersec * 8 bits / Speed
        /// </summary>
        public double NetworkUsagePercent {
            get {
                // A zero Speed would make the division below return Infinity or NaN, so usage is
                // reported as zero instead.
                if (Speed == 0)
                    return 0.0;

                // Convert bytes → bits, scaled to percent
                ulong bitsPerSec = (BytesTotalPersec * 8) * 100;
                // Example: BytesTotalPersec 1,250,000 gives 1,250,000 × 8 × 100 = 1,000,000,000,
                // and dividing by a Speed of 100,000,000 bits per second yields 10.0.
                return (double)bitsPerSec / Speed;
            }
        }
    }

}
