/*
 * Gathers health readings for the local Windows machine: CPU load, memory, logical disks, network
 * adapters, OS details, physical-disk SMART attributes and TCP/UDP counts. Most values come from
 * WMI queries; CPU load comes from a performance counter and adapters from NetworkInterface. WMI
 * rows become name-to-value dictionaries through GetAllObjects or GetObject and are copied onto
 * DTO properties of the same name, with ParseWmiDate for DateTime properties. Live Get methods
 * store results in static fields, and the GetLocal methods return those fields, reading live only
 * while a field is null, so every instance shares one cache. A rolling CPU history fed by
 * insertCPUStatusHistory sets Healthy, Unhealthy and Changed flags in a shared static value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using HealthMonitor.Shared.Dto.SystemInfo;
using LibreHardwareMonitor.Hardware;
using HealthMonitor.LocalStorage.Models;
using System.Text.Json;
using System.Diagnostics;
using System.Net.NetworkInformation;
using HealthMonitor.Shared.Dto.System;
using Microsoft.Extensions.Logging;
using HealthMonitor.Shared.Dto;
using System.Text.RegularExpressions;

namespace HealthMonitor.Shared.Service
{
    /// <summary>
    /// Every cache, the CPU history, the notification flags and the CPU counter are static, so all
    /// instances see and overwrite the same state. Each new instance resets the history and flags
    /// and replaces the counter.
    /// </summary>
    public class PerformanceService : IPerformanceService
    {
        /// <summary>
        /// Shared cache of the last SMART disk list. GetHDDSMARTInfoLists overwrites it on every
        /// run; GetLocalHDDSMARTInfoLists only reads it, filling it first if it is still null.
        /// </summary>
        private static List<HDD> serverHDDInfos { get; set; }
        /// <summary>
        /// cache CPU
        /// </summary>
        private static CPUStatus cPUStatus { get; set; }    
        /// <summary>
        /// cache Local Memory
        /// </summary>
        private static MemoryStatus localMemoryStatus { get; set; }
        /// <summary>
        /// cache Operating System 
        /// </summary>
        private static OperatingSystemStatus localOperatingSystemStatus { get; set; }
        /// <summary>
        /// cache network
        /// </summary>
        static List<NetworkStatus> localNetworkStatus { get; set; }
        /// <summary>
        /// cpu status notifyed
        /// </summary>
        private static NotificationStatus currentCPUStatus = NotificationStatus.None;


        /// <summary>
        /// Get cpu util from os
        /// </summary>
        private static System.Diagnostics.PerformanceCounter cpuCounter;


        public ILogger<PerformanceService> _logger;

        private const byte TEMPERATURE_ATTRIBUTE = 0xC2; // Temperature attribute in SMART data
                                                         // Cache for open CPU/MEM/HDD status rule
        #region
        static List<CPUStatus> localCPUStatusHistory { get; set; }

        #endregion

        private static int minCPUAvg = 50;

        #region  get OS Uptime
        [DllImport("kernel32")]
        static extern ulong GetTickCount64();
        /// <summary>
        /// Callers subtract this span from DateTime.Now to get the boot time. For example, a tick
        /// count of 90,000,000 ms gives 25 hours, so boot was 25 hours before now.
        /// </summary>
        public static TimeSpan GetUpTime()
        {
            // TickCount64 counts the milliseconds since the system started.
            return TimeSpan.FromMilliseconds(Environment.TickCount64);
        }
        #endregion
        #region Performance Fuction
        /// <summary>
        /// Because the history, the flags and the counter are static, creating another instance
        /// wipes the CPU history and notification state that earlier instances built up.
        /// </summary>
        public PerformanceService(ILogger<PerformanceService> logger)
        {
            _logger = logger;
            // The "_Total" instance of "% Processor Time" covers all processors together. It is a
            // rate counter, so a reading means something only after NextValue has taken an earlier
            // sample.
            cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            currentCPUStatus = NotificationStatus.None;
            localCPUStatusHistory = new List<CPUStatus>();
        }


        // Async event based on Tasks
        public event Func<Task> AsyncSMARTRefreshRequested;
        /// <summary>
        /// Every subscribed handler is started, and the returned tasks are awaited together through
        /// Task.WhenAll. Unlike the system refresh below, a failing handler's exception is not
        /// caught here and reaches the caller.
        /// </summary>
        public async Task InvokeSMARTRequestRefreshAsync()
        {
            // An event with no subscribers is null, so without this check GetInvocationList would
            // throw.
            if(AsyncSMARTRefreshRequested!=null)
                await Task.WhenAll(AsyncSMARTRefreshRequested.GetInvocationList()
                                .OfType<Func<Task>>()
                                .Select(handler => handler()));
        }

        // async for system refresh
        public event Func<Task> AsyncSystemRefreshRequested;
        // Method to raise the refresh event
        public async Task InvokeSystemRequestRefreshAsync()
        {
            // Task.WhenAll rethrows a handler failure; it is logged here, so callers of this
            // method never see it.
            try {
                if(AsyncSystemRefreshRequested!=null)
                    await Task.WhenAll(AsyncSystemRefreshRequested.GetInvocationList()
                        .OfType<Func<Task>>()
                        .Select(handler => handler()));
            }
            catch(Exception ex) {
                 _logger.LogError(ex,"InvokeSystemRequestRefreshAsync error");
            }
        }

        /// <summary>
        /// Detect system refresh event is currently available (if one of subscribers exist)
        /// </summary>
        /// <returns></returns>
        public bool checkSystemRefreshTaskExist()
        {
            // True while at least one handler is subscribed to the system refresh event.
            return AsyncSystemRefreshRequested != null;
        }

        /// <summary>
        /// get current cpu loading
        /// </summary>
        /// <returns></returns>
        public float getCurrentCpuUsage()
        {

            // The first NextValue on a fresh counter reports 0 because it has no earlier sample;
            // later calls measure since the previous call.
            float result = cpuCounter.NextValue();
            // A reading of exactly 0 or of 100 or more is retried. The attempt counter allows two
            // extra reads, so there are at most three reads in all. If all three are 0, the method
            // returns 0 unchanged.
            for(var attempt = 0;result == 0f||result>=100f;attempt++) {
                // attempt reaches 2 after two retries, which ends the loop whatever the last value
                // was.
                if(attempt>1)
                    break;
                result = cpuCounter.NextValue();
            }
            return result;
        }
        #region CPU status module
        /// <summary>
        /// The processor name comes from Win32_Processor and the load from getCurrentCpuUsage,
        /// rounded to one decimal. A successful read replaces the shared cPUStatus cache. If WMI
        /// returns no rows or throws, a placeholder named "CPU" with value 0 is returned and the
        /// cache is left unchanged.
        /// </summary>
        public async Task<CPUStatus> GetCPUStatus()
        {
            
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                foreach ( var obj in searcher.Get() )
                {
                    string name = obj.GetPropertyValue("Name").ToString();
                    cPUStatus = new CPUStatus()
                    {
                        Name = name,
                        Value = Math.Round(getCurrentCpuUsage(), 1),
                        UpdateTime = DateTime.Now
                    };
                    // Only the first Win32_Processor row is used, so the name reported is that of
                    // the first processor listed.
                    return cPUStatus;
                }
                return new CPUStatus()
                {
                    Name = "CPU",
                    Value = 0,
                    UpdateTime = DateTime.Now
                };
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "GetCPUStatus error");
                return new CPUStatus()
                {
                    Name = "CPU",
                    Value = 0,
                    UpdateTime = DateTime.Now
                };
            }
          
        }
        /// <summary>
        /// Opens a LibreHardwareMonitor Computer with every hardware group enabled and walks each
        /// hardware item, its sub-hardware and their sensors. It writes each sensor's name, type
        /// and value to the log. The sensor readings go only to the log; the method returns "0" on
        /// both the success path and the failure path.
        /// </summary>
        private async Task<string> GetCPUTempaturate()
        {
            try
            {
                var computer = new Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsMotherboardEnabled = true,
                    IsControllerEnabled = true,
                    IsNetworkEnabled = true,
                    IsStorageEnabled = true
                };
                // Open must run before Hardware is enumerated; Close at the end releases the
                // monitor.
                computer.Open();

                foreach ( var hardware in computer.Hardware )
                {
                    _logger.LogInformation($"Hardware: {hardware.Name}, Type: {hardware.HardwareType}");

                    // Update sub-hardware
                    foreach ( var subHardware in hardware.SubHardware )
                    {
                        _logger.LogInformation($"  SubHardware: {subHardware.Name}, Type: {subHardware.HardwareType}");
                        // Update refreshes this sub-hardware's sensor values before they are
                        // logged below.
                        subHardware.Update();

                        // Check sensors in sub-hardware
                        foreach ( var sensor in subHardware.Sensors )
                        {
                            _logger.LogInformation($"    Sensor: {sensor.Name}, Type: {sensor.SensorType}, Value: {sensor.Value}");
                        }
                    }

                    // Check sensors in main hardware
                    foreach ( var sensor in hardware.Sensors )
                    {
                        _logger.LogInformation($"    Sensor: {sensor.Name}, Type: {sensor.SensorType}, Value: {sensor.Value}");
                    }
                }
                computer.Close();

                return "0";
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "GetCPUTempaturate error");
                return "0";
            }
          
        }
        #endregion

        #region Get CPU and Memory by LibreHardwareMonitor
        /// <summary>
        /// GetCPUStatus runs only while the cache is null. Its result is stored even when it is the
        /// zero-valued placeholder, so a failed first read stays cached until GetCPUStatus later
        /// succeeds.
        /// </summary>
        public async Task<CPUStatus> GetLocalCPUStatus()
        {
            try
            {
                if( cPUStatus == null)
                    cPUStatus = await GetCPUStatus();
            }
            catch(Exception ex) {
                _logger.LogError(ex,"GetLocalCPUStatus error");
            }
            return cPUStatus;
        }
        /// <summary>
        /// Get Mem Status from WMI
        /// </summary>
        /// <returns></returns>
        public async Task<MemoryStatus> GetMemoryStatus()
        {
            // Reads the first Win32_OperatingSystem row, which WMI reports in kilobytes, and
            // derives the used amount and the usage percentage from visible and free physical
            // memory. A successful read replaces the shared localMemoryStatus cache; a failure
            // returns a zeroed status that is not cached.
            try
            {
                ManagementObjectSearcher win32_mem = new ManagementObjectSearcher("SELECT  TotalVisibleMemorySize, TotalVirtualMemorySize, FreePhysicalMemory, FreeVirtualMemory, FreeSpaceInPagingFiles, MaxProcessMemorySize FROM Win32_OperatingSystem");
                foreach (ManagementObject queryObj in win32_mem.Get())
                {
                    // Each value is parsed from its text form. A missing or non-numeric property
                    // throws, and the catch below turns that into the zeroed result.
                    ulong vis = ulong.Parse(queryObj["TotalVisibleMemorySize"].ToString());
                    ulong free = ulong.Parse( queryObj["FreePhysicalMemory"].ToString() );
                    ulong totalVir = ulong.Parse(queryObj["TotalVirtualMemorySize"].ToString());
                    ulong freeVir = ulong.Parse(queryObj["FreeVirtualMemory"].ToString());
                    ulong freePage = ulong.Parse(queryObj["FreeSpaceInPagingFiles"].ToString());
                    ulong maxprocMemory = ulong.Parse(queryObj["MaxProcessMemorySize"].ToString());
                    // The 100d multiplier moves the arithmetic to double after the ulong
                    // subtraction. For example, vis 16,000,000 KB and free 4,000,000 KB give
                    // 12,000,000 × 100 / 16,000,000 = 75.00.
                    var usagePercent = Math.Round((vis-free)*100d/vis,2);
                    localMemoryStatus = new MemoryStatus()
                    {
                        FreePhysicalMemory = free,
                        FreeSpaceInPagingFiles = freePage,
                        FreeVirtualMemory = freeVir,
                        MaxProcessMemorySize = maxprocMemory,
                        TotalVirtualMemorySize = totalVir,
                        TotalVisibleMemorySize = vis,
                        UsedMemory = vis-free,
                        UpdateTime = DateTime.Now,
                        UsagePercent = usagePercent.ToString() + "%",
                        UsagePercentValue = usagePercent
                    };
                    // Only the first row is used; Win32_OperatingSystem describes the running OS.
                    return localMemoryStatus;
                }
            }
            catch(Exception ex)
            {
               // After logging, control falls through to the zeroed fallback. UsedMemory and
               // UsagePercentValue stay at their defaults there.
               _logger.LogError(ex,ex.Message);
            }
            // if something fault and return a unknown of information.
            return new MemoryStatus()
            {
                FreePhysicalMemory = 0,
                FreeSpaceInPagingFiles = 0,
                FreeVirtualMemory = 0,
                MaxProcessMemorySize = 0,
                TotalVirtualMemorySize = 0,
                TotalVisibleMemorySize = 0,
                UpdateTime = DateTime.Now,
                UsagePercent = "0%"
            };
        }

        #endregion
        #region Gets Info about Drive 
        /// <summary>
        /// Every Win32_LogicalDisk row is turned into a LogicalDiskStatus by copying each WMI value
        /// whose name matches a property. UsedSpace and UsagePercent are then derived from Size and
        /// FreeSpace. The result is not cached. Any exception in any row discards the whole list,
        /// so the method returns an empty list.
        /// </summary>
        public async Task< List<LogicalDiskStatus>> GetLogicalDiskStatuses()
        {
            try
            {
                List<dynamic> diskRows = GetAllObjects("SELECT * FROM Win32_LogicalDisk");
                List<LogicalDiskStatus> LogicalDiskStatuses = [];
                foreach ( IDictionary<string, object> obj in diskRows )
                {
                    LogicalDiskStatus diskStatus = new LogicalDiskStatus();
                    // Properties are matched by exact name. A DTO property with no WMI column of
                    // that name keeps its default.
                    foreach (var item in typeof(LogicalDiskStatus).GetProperties())
                    {
                        if(obj.ContainsKey(item.Name))
                        {
                            // Convert.ChangeType cannot convert to Nullable<T>, so a nullable
                            // property such as ulong? is converted to its underlying type first.
                            Type t = Nullable.GetUnderlyingType(item.PropertyType) ?? item.PropertyType;
                            // WMI reports absent values as null; these are skipped, so the
                            // property keeps its default.
                            if(obj[item.Name]!=null)
                                if(t==typeof(DateTime))
                                {
                                    // A DateTime property is parsed from WMI's datetime text; a
                                    // malformed value throws FormatException and ends the whole
                                    // method through the catch.
                                    DateTime wmiDateTime = PerformanceService.ParseWmiDate(obj[item.Name].ToString());
                                    item.SetValue(diskStatus,wmiDateTime);
                                }
                                else
                                {
                                    if(item.Name=="DriveType")
                                    {
                                        // DriveType is handled apart from the other properties:
                                        // WMI gives it as a number, which is parsed from text and
                                        // cast to the DriveType enum.
                                        DriveType drivetype = (DriveType)int.Parse((obj[item.Name].ToString()));
                                        item.SetValue(diskStatus,drivetype);
                                    }
                                    else
                                    {
                                        // All other values are converted to the property's type; a
                                        // value that cannot be converted throws and ends the
                                        // method through the catch.
                                        var value = Convert.ChangeType(obj[item.Name],t);
                                        item.SetValue(diskStatus,value);
                                    }
                                    
                
                                }
                        }
                    }
                    // UsedSpace is computed from the copied Size and FreeSpace, so both must have
                    // been filled above for it to mean anything.
                    diskStatus.UsedSpace = diskStatus.Size - diskStatus.FreeSpace;
                    // The ratio is rounded to two decimals and stored as text with a trailing "%".
                    diskStatus.UsagePercent = (Math.Round((diskStatus.UsedSpace/diskStatus.Size)*100,2)).ToString() + "%";
                    LogicalDiskStatuses.Add(diskStatus);
                }
                return LogicalDiskStatuses;
            }
            catch(Exception ex)
            {
                _logger.LogError(ex,"GetLogicalDiskStatuses error");
            }
            return new List<LogicalDiskStatus>();
        }
        /// <summary>
        /// Returns the shared adapter list, reading live only while it is null. GetNetworkStatuses
        /// also writes this cache on every successful run.
        /// </summary>
        public async Task<List<NetworkStatus>> GetLocalNetworkStatuses() {
            try {
                if(localNetworkStatus is null)
                    localNetworkStatus = await GetNetworkStatuses();
            }
            catch(Exception ex) {
                _logger.LogError(ex,"GetLocalNetworkStatuses error");
            }
            return localNetworkStatus;
        }
        #region Gets Info about NIC
        /// <summary>
        /// Only Ethernet and Wi-Fi adapters whose status is Up are included. Name, type, speed and
        /// MAC come from NetworkInterface. The formatted TCP/IP performance counters for the same
        /// adapter are then read from WMI and copied onto matching property names. A successful run
        /// replaces the shared cache; a failure logs and returns an empty list without touching the
        /// cache.
        /// </summary>
        public async Task<List<NetworkStatus>> GetNetworkStatuses()
        {
            try
            {
                var networkStatuses = new List<NetworkStatus>();

                foreach ( NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) )
                {
                    if ( nic.OperationalStatus == OperationalStatus.Up )
                    {
                        NetworkStatus networkStatus = new NetworkStatus()
                        {
                            Name = nic.Description,
                            InterfaceType = nic.NetworkInterfaceType,
                            OperationalStatus = nic.OperationalStatus,
                            Speed = nic.Speed,
                            MacAddress = (nic ).GetPhysicalAddress().ToString()
                        };
                        // The first unicast address whose text contains a dot is taken, which
                        // selects IPv4 form, because IPv6 text uses colons. The address is null
                        // when none matches.
                        networkStatus.IpAddress = nic.GetIPProperties().UnicastAddresses.Where(x=>x.Address.ToString().Contains( "."  ) ).FirstOrDefault()?.Address.ToString();
                        // The counter instance name is derived from the adapter description by
                        // parseInstanceName, and single quotes are backslash-escaped for the WQL
                        // string literal. For example, "Adapter (2) #1" becomes "Adapter [2] _1".
                        // With a null name, no WHERE clause is added and every counter row is
                        // read.
                        List<dynamic> counterRows = GetAllObjects("SELECT * FROM Win32_PerfFormattedData_Tcpip_NetworkInterface" + (networkStatus.Name!=null?$" WHERE Name = '{parseInstanceName(networkStatus.Name).Replace("'", "\\'")}'":""));
                        // When several rows come back, each one overwrites the same properties, so
                        // the last row's values win.
                        foreach (IDictionary<string, object> item in counterRows)
                        {
                            foreach (var property in typeof(NetworkStatus).GetProperties())
                            {
                                if(item.ContainsKey(property.Name))
                                {
                                    Type t = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                                    // As with disks, null counter values are skipped and DateTime
                                    // values are parsed with ParseWmiDate.
                                    if(item[property.Name]!=null)
                                        if(t==typeof(DateTime))
                                        {
                                            DateTime wmiDateTime = PerformanceService.ParseWmiDate(item[property.Name].ToString());
                                            property.SetValue(networkStatus,wmiDateTime);
                                        }
                                        else
                                        {
                                            var value = Convert.ChangeType(item[property.Name],t);
                                            property.SetValue(networkStatus,value);
                
                                        }
                                }
                            }
                        }
                        networkStatuses.Add(networkStatus);
                    }
                }
                // The cache is replaced only after every adapter has been processed, so a failure
                // midway leaves the previous cache in place.
                localNetworkStatus = networkStatuses;
                return networkStatuses;
            }
            catch(Exception ex)
            {
                _logger.LogError(ex,"GetNetworkStatuses error");
            }
            return new List<NetworkStatus>();
        }
        #endregion
        /// <summary>
        /// Runs a WQL query in the default namespace and turns each returned object into an
        /// ExpandoObject keyed by WMI property name. Callers cast each element to
        /// IDictionary&lt;string, object&gt; to test and read keys. No rows gives an empty list,
        /// and query errors propagate to the caller.
        /// </summary>
        public static List<dynamic> GetAllObjects(string query)
        {
            ManagementObjectCollection catalog =  new ManagementObjectSearcher(query).Get();
            var qReturn = new List<dynamic>();
            foreach ( ManagementObject queryObj in catalog )
            {
                // Treating the ExpandoObject as a dictionary lets property names known only at run
                // time be added as members.
                IDictionary<String, dynamic> expando = new ExpandoObject();

                foreach ( PropertyData data in queryObj.Properties )
                {
                    expando.Add(data.Name,data.Value);
                }
                qReturn.Add(expando);
            }
            return qReturn;
        }
        /// <summary>
        /// The format expected is yyyyMMddHHmmss, an optional dot, optional microseconds, then a
        /// sign and a three-digit offset from UTC in minutes; any other input throws
        /// FormatException. The result is in UTC.
        /// </summary>
        public static DateTime ParseWmiDate(string wmiDate)
        {
            // Regex pattern to match the WMI date format
            string pattern = @"^(?<year>\d{4})(?<month>\d{2})(?<day>\d{2})(?<hour>\d{2})(?<minute>\d{2})(?<second>\d{2})\.?(?<millis>\d{6})?(?<offset>[+-]\d{3})";

            // The pattern is anchored only at the start, so any text after the three-digit offset
            // is ignored.
            Match match = Regex.Match(wmiDate,pattern);

            if ( match.Success )
            {
                int year = int.Parse(match.Groups["year"].Value);
                int month = int.Parse(match.Groups["month"].Value);
                int day = int.Parse(match.Groups["day"].Value);
                int hour = int.Parse(match.Groups["hour"].Value);
                int minute = int.Parse(match.Groups["minute"].Value);
                int second = int.Parse(match.Groups["second"].Value);
                // Only the first three of the six microsecond digits are kept, as milliseconds;
                // for example, "123456" becomes 123 ms.
                int millis = match.Groups["millis"].Success ? int.Parse(match.Groups["millis"].Value.Substring(0,3)) : 0; // Convert to milliseconds
                // The sign is part of the group, so "+480" parses to 480 and "-300" to -300
                // minutes.
                int offset = int.Parse(match.Groups["offset"].Value);

                // The wall-clock fields are first taken as UTC and then shifted by the offset. For
                // example, 12:00 with "+480" becomes 12:00 − 480 minutes = 04:00 UTC.
                DateTime dateTime = new DateTime(year,month,day,hour,minute,second,millis,DateTimeKind.Utc);
                dateTime = dateTime.AddMinutes(-offset);
                return dateTime;
            }
            else
            {
                throw new FormatException("Invalid WMI date format.");
            }
        }
        /// <summary>
        /// Returns the properties of only the first row of the query as an ExpandoObject. If there
        /// are no rows, the expando is empty, and indexing a key on it as a dictionary throws
        /// KeyNotFoundException. The UUID readers rely on that exception to fall back to their
        /// default.
        /// </summary>
        public static dynamic GetObject(string query)
        {
            ManagementObjectCollection catalog = new ManagementObjectSearcher(query).Get();
            IDictionary<String, dynamic> expando = new ExpandoObject();

            foreach ( var item in catalog )
            {
                // Get yields ManagementBaseObject items, so the cast is needed to read Properties
                // as a ManagementObject.
                ManagementObject queryObj = item as ManagementObject;

                foreach ( PropertyData data in queryObj.Properties )
                {
                    expando.Add(data.Name,data.Value);
                }
                // Stops after the first object, so later rows never add their keys.
                break;
            }
            return expando;
        }
        /// <summary>
        /// Gets Operating System Information
        /// </summary>
        /// <returns></returns>
        public async Task<OperatingSystemStatus> GetOperatingSystemStatus()
        {
            
            // Reads all of Win32_OperatingSystem and Win32_ComputerSystem and fills
            // OperatingSystemStatus by property name. The OS row is preferred and the
            // computer-system row serves as fallback. UUID comes from Win32_ComputerSystemProduct,
            // and LastBootUpTime is recomputed from the tick count. The result is not cached here;
            // GetLocalOperatingSystemStatus stores it.
            try
            {
                string query = "SELECT Model,Caption,CSName,LastBootUpTime,Manufacturer,OSArchitecture,SystemDrive,Version FROM Win32_OperatingSystem";
                ManagementObjectSearcher win32_os = new ManagementObjectSearcher(query);
                // GetObject keeps only the first row of each class.
                var osRow = (IDictionary<string, object>)GetObject("SELECT * FROM Win32_OperatingSystem");
                var computer = (IDictionary<string, object>)GetObject("SELECT * FROM Win32_ComputerSystem");
                OperatingSystemStatus operatingSystemStatus = new OperatingSystemStatus();
                try
                {
                    // The UUID lookup has its own try, so a missing product row or UUID key only
                    // substitutes the all-F value instead of failing the whole status.
                    var computerSys = (IDictionary<string, object>)GetObject("SELECT * FROM Win32_ComputerSystemProduct");
                    operatingSystemStatus.UUID = computerSys["UUID"].ToString();
                }
                catch(Exception ex)
                {
                    _logger.LogWarning(ex,"Get UUID error");
                    operatingSystemStatus.UUID= "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
                }
                foreach (var item in typeof(OperatingSystemStatus).GetProperties())
                {
                    // Manufacturer is excluded from the OS row so that it comes from
                    // Win32_ComputerSystem. Any property absent from the OS row also falls through
                    // to the computer-system row.
                    if(osRow.ContainsKey(item.Name)&& item.Name!="Manufacturer")
                    {
                        Type t = Nullable.GetUnderlyingType(item.PropertyType) ?? item.PropertyType;
                        if(osRow[item.Name]!=null)
                            if(t==typeof(DateTime))
                            {
                                // A malformed WMI date throws FormatException, which escapes to
                                // the outer catch and makes the method return an empty
                                // OperatingSystemStatus.
                                DateTime wmiDateTime = PerformanceService.ParseWmiDate(osRow[item.Name].ToString());
                                item.SetValue(operatingSystemStatus,wmiDateTime);
                            }
                            else
                            {
                                var value = Convert.ChangeType(osRow[item.Name],t);
                                item.SetValue(operatingSystemStatus,value);
                            }
                    }
                    else
                    {
                        if(computer.ContainsKey(item.Name))
                        {
                            Type t = Nullable.GetUnderlyingType(item.PropertyType) ?? item.PropertyType;
                            if(computer[item.Name]!=null)
                                if(t==typeof(DateTime))
                                {
                                    DateTime wmiDateTime = PerformanceService.ParseWmiDate(computer[item.Name].ToString());
                                    item.SetValue(operatingSystemStatus,wmiDateTime);
                                }
                                else
                                {
                                    var value = Convert.ChangeType(computer[item.Name],t);
                                    item.SetValue(operatingSystemStatus,value);
                                }
                        }
                    }
                }

                try
                {
                    // This overwrites any LastBootUpTime copied from WMI. The copied value was UTC
                    // from ParseWmiDate; this one is local time, derived from the tick count.
                    operatingSystemStatus.LastBootUpTime = DateTime.Now - GetUpTime();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,"GetUpTime error");
                }

                
                return operatingSystemStatus;
            }
            catch(Exception ex)
            {
              _logger.LogError(ex,"GetOperatingSystemStatus error");
            }
            return new OperatingSystemStatus();
        }
        /// <summary>
        /// from Overview page, get Osinformation
        /// </summary>
        /// <returns></returns>
        public async Task<OperatingSystemStatus> GetOperatingSystemStatusByOverview()
        {
            // Builds a light status with only the machine name and the boot time, without querying
            // WMI.
            try
            {
                 OperatingSystemStatus operatingSystemStatus = new OperatingSystemStatus();
                 operatingSystemStatus.CSName = Environment.MachineName;

                try
                {
                    operatingSystemStatus.LastBootUpTime = DateTime.Now - GetUpTime();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,"GetUpTime error");
                }
                // This replaces the shared OS cache, so a later GetLocalOperatingSystemStatus
                // returns this partial object instead of querying WMI.
                localOperatingSystemStatus = operatingSystemStatus;
                return localOperatingSystemStatus;

            }catch(Exception ex)
            {
                _logger.LogError(ex,"GetOperatingSystemStatus error");
            }
            return new OperatingSystemStatus();
        }
        #endregion

        #region  Get HDD Information and S.M.A.R.T. 
       /// <summary>
       /// Maps an adapter description to the naming used by the network performance counters:
       /// parentheses become square brackets, and backslash, slash and '#' become underscores. A
       /// null argument throws; the caller in GetNetworkStatuses checks for null first.
       /// </summary>
       public  string parseInstanceName(string instanceName)
        {
            string newString = instanceName.Replace("(","[")
                                   .Replace(")","]")
                                   .Replace("\\","_")
                                   .Replace("/","_")
                                   .Replace("#","_");
            return newString;
        }
        /// <summary>
        /// GetHDDSMARTInfoLists assigns the cache on every run, including failed ones, so this
        /// performs a live read only before the first full read.
        /// </summary>
        public async Task<List<HDD>?> GetLocalHDDSMARTInfoLists() {
            try {
                if(serverHDDInfos is null)
                    serverHDDInfos = await GetHDDSMARTInfoLists();
            }
            catch(Exception ex) {
                _logger.LogError(ex,"GetLocalHDDSMARTInfoLists error");
            }
            return serverHDDInfos;
        }
        /// <summary>
        /// Builds one HDD per Win32_DiskDrive row, then enriches each one. Drive letters come from
        /// the partition associations and serials from Win32_PhysicalMedia. From the root\wmi SMART
        /// classes it takes the failure prediction, per-attribute values and thresholds. The steps
        /// must run in this order: thresholds set IsOK from the Current values written by the data
        /// step. On any exception the partly filled list is still cached and returned.
        /// </summary>
        public async Task<List<HDD>?> GetHDDSMARTInfoLists()
        {
            List<HDD> HDDInfos = new List<HDD>();
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject disk in searcher.Get())
                {
                    
                    HDD hD = new HDD();
                    // Any of these four properties missing from a row throws and ends the
                    // enumeration through the catch, leaving only the disks read so far.
                    hD.Model = disk["Model"].ToString().Trim();
                    hD.Type = disk["InterfaceType"].ToString().Trim();
                    hD.DeviceId = disk["DeviceID"].ToString().Trim();
                    hD.InstanceName = disk["PNPDeviceID"].ToString().Trim(); // eg: "SCSI\\\\Disk&Ven_Msft____&Prod_Virtual_Hd______&Rev_ 0006\\\\000C0009$00.000C0009.00.000000"
                    HDDInfos.Add(hD);
                   
                }

                ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDriveToDiskPartition");
                foreach (ManagementObject instance in partitionSearcher.Get())
                {
                    foreach (HDD hD in HDDInfos)
                    {
                        // Antecedent is an object path in which backslashes appear doubled.
                        // Doubling them here lets Contains match; for example, \\.\PHYSICALDRIVE0
                        // becomes \\\\.\\PHYSICALDRIVE0.
                        string deviceID = hD.DeviceId.Replace("\\","\\\\");
                        if (instance["Antecedent"].ToString().Contains(deviceID))
                        {
                            string dependent = instance["Dependent"].ToString().Trim();
                            // The whole Win32_LogicalDiskToPartition set is queried again for
                            // every matching pair of partition and disk.
                            ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition");
                            foreach (ManagementObject logicalDiskLink in search.Get())
                            {
                                if (logicalDiskLink["Antecedent"].ToString() == dependent)
                                {
                                    // Dependent is a Win32_LogicalDisk object path ending in
                                    // DeviceID="X:". Splitting on "DeviceID=" and removing the
                                    // quotes leaves the bare letter, for example C:.
                                    string localDeviceID = logicalDiskLink["Dependent"].ToString().Trim().ToString().Split("DeviceID=")[1].Replace(@"""","");
                                    hD.DriverLetters.Add(localDeviceID);
                                }
                            }
                        }
                    }

                }

                ManagementObjectSearcher mediaSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");

                foreach (ManagementObject disk in mediaSearcher.Get())
                {
                    // Tag holds the same device path as DeviceID; the comparison ignores case. A
                    // null SerialNumber is stored as "None".
                    string diskDeviceID = disk["Tag"].ToString().Trim();
                    HDD hd = HDDInfos.FirstOrDefault(d => d.DeviceId.Equals(diskDeviceID,StringComparison.InvariantCultureIgnoreCase));
                    if(hd != null)
                        hd.Serial = disk["SerialNumber"] == null ? "None" : disk["SerialNumber"].ToString().Trim();
                }
                searcher = new ManagementObjectSearcher("Select * from Win32_DiskDrive");

                // The SMART classes live in the root\wmi namespace, so the scope changes here.
                // Each query assignment below replaces the Win32_DiskDrive text given above.
                searcher.Scope = new ManagementScope(@"\root\wmi");

                searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictStatus");
                foreach (ManagementObject queryObj in searcher.Get())
                {

                    string driveName = queryObj["InstanceName"].ToString().Trim();
                    // SMART instances are found by prefix, so text that follows the PNPDeviceID in
                    // InstanceName still matches; the first disk whose PNPDeviceID is a prefix
                    // wins.
                    HDD hd = HDDInfos.FirstOrDefault(d =>driveName.StartsWith(d.InstanceName, StringComparison.InvariantCultureIgnoreCase));
                    // PredictFailure true means the drive reports an expected failure, so the
                    // disk's IsOK becomes false.
                    if (hd != null)
                        hd.IsOK = !((bool)queryObj.Properties["PredictFailure"].Value);
                }

                searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictData");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string driveName = queryObj["InstanceName"].ToString().Trim();
                    HDD hd = HDDInfos.FirstOrDefault(d => driveName.StartsWith(d.InstanceName, StringComparison.InvariantCultureIgnoreCase));

                    if (hd != null)
                    {
                        byte[] bytes = (byte[])queryObj.Properties["VendorSpecific"].Value;
                        // Each pass reads one 12-byte entry of the VendorSpecific block, with the
                        // attribute id at offset 2, the status flags at 3 and 4, the current and worst
                        // values at 5 and 6, and raw data from 7, so entry i starts at byte i *
                        // 12; for example, entry 3 has its id at byte 38 and its data at byte 43.
                        for (int i = 0; i < 30; ++i)
                        {
                            // If an entry can't be read, because the array is too short or the id
                            // has no usable slot in Attributes, the empty catch skips that entry
                            // and moves on.
                            try
                            {
                                // For example, entry 0 reads its id from byte 2, its current value
                                // from byte 5 and its worst value from byte 6.
                                int id = bytes[i * 12 + 2];
                                int value = bytes[i * 12 + 5];
                                int worst = bytes[i * 12 + 6];
                                // BitConverter reads four bytes from offset 7 in machine byte
                                // order, which is little-endian on the usual Windows platforms.
                                int vendordata = BitConverter.ToInt32(bytes,i * 12 + 7);
                                // An id of 0 marks an empty slot and is skipped.
                                if (id == 0) continue;

                                var attr = hd.Attributes[id];
                                attr.Current = value;
                                attr.Worst = worst;
                                attr.Data = vendordata;
                                // Marked OK for now; the threshold pass below recomputes IsOK from
                                // Current.
                                attr.IsOK = true;
                            }
                            catch
                            {

                            }
                        }
                    }
                }

                searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictThresholds");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string driveName = queryObj["InstanceName"].ToString().Trim();
                    HDD hd = HDDInfos.FirstOrDefault(d =>driveName.StartsWith(d.InstanceName, StringComparison.InvariantCultureIgnoreCase));

                    if (hd != null)
                    {
                        byte[] bytes = (byte[])queryObj.Properties["VendorSpecific"].Value;
                        for (int i = 0; i < 30; ++i)
                        {
                            try
                            {
                                int id = bytes[i * 12 + 2];
                                // In the threshold block, byte 3 of each 12-byte entry holds the
                                // threshold, where the data block keeps its status flags.
                                int thresh = bytes[i * 12 + 3];

                                if (id == 0) continue;

                                // For example, Current 200 with threshold 140 stays OK, while
                                // Current 140 with threshold 140 fails.
                                hd.Attributes[id].Threshold = thresh;
                                // An attribute fails when its value has fallen to its threshold; a
                                // zero threshold never fails.
                                hd.Attributes[id].IsOK = thresh == 0 || hd.Attributes[id].Current > thresh;
                            }
                            catch
                            {

                            }

                        }
                    }

                }

                // merge data from Smart attr list
                foreach (HDD hd in HDDInfos)
                {
                    // Only attributes whose HasData is true are copied into smartList, which is
                    // the list the pages show.
                    foreach (KeyValuePair<int, Smart> item in hd.Attributes)
                    {
                        if (item.Value.HasData)
                        {
                            hd.smartList.Add(item.Value);
                        }

                    }
                }
            }
            catch (Exception)
            {
                // The exception object is not passed to the logger, and execution continues to
                // cache and return whatever was gathered.
                _logger.LogError("GetHDDSMARTInfoLists error");
            }

            // The pages read the cached list, so each live read refreshes it.
            serverHDDInfos = HDDInfos;
            return HDDInfos;
        }
        /// <summary>
        /// Builds disk data from the embedded JSON text instead of WMI; getTestSMARTDisk uses it.
        /// </summary>
        private List<HDD> readTestTxtToData()
        {
            string jsonString = "\r\n[{\"Index\":0,\"DeviceId\":\"\\\\\\\\.\\\\PHYSICALDRIVE0\",\"InstanceName\":\"SCSI\\\\DISK\\u0026VEN_WDC\\u0026PROD_WD10EZEX-60M2NA0\\\\5\\u00263955AA6\\u00260\\u0026010000\",\"IsOK\":true,\"Model\":\"WDC WD10EZEX-60M2NA0\",\"Type\":\"IDE\",\"Serial\":\"WD-WCC3F4KVE9HF\",\"DriverLetter\":null,\"DriverLetters\":[\"E:\"],\"smartList\":[{\"HasData\":true,\"Attribute\":\"Read error rate\",\"Current\":200,\"Worst\":200,\"Threshold\":51,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":1},{\"HasData\":true,\"Attribute\":\"Spin-Up time\",\"Current\":192,\"Worst\":168,\"Threshold\":21,\"Data\":1358,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":3},{\"HasData\":true,\"Attribute\":\"Start/Stop count\",\"Current\":89,\"Worst\":89,\"Threshold\":0,\"Data\":11923,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":4},{\"HasData\":true,\"Attribute\":\"Reallocated sector count\",\"Current\":200,\"Worst\":200,\"Threshold\":140,\"Data\":0,\"IsOK\":true,\"customThreshold\":true,\"healthStatus\":0,\"ID\":5},{\"HasData\":true,\"Attribute\":\"Seek error rate\",\"Current\":200,\"Worst\":200,\"Threshold\":51,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":7},{\"HasData\":true,\"Attribute\":\"Power-on hours\",\"Current\":58,\"Worst\":58,\"Threshold\":0,\"Data\":31247,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":9},{\"HasData\":true,\"Attribute\":\"Spinup retry count\",\"Current\":100,\"Worst\":100,\"Threshold\":51,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":10},{\"HasData\":true,\"Attribute\":\"Recalibration retries\",\"Current\":100,\"Worst\":100,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":11},{\"HasData\":true,\"Attribute\":\"Power cycle count\",\"Current\":100,\"Worst\":100,\"Threshold\":0,\"Data\":830,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":12},{\"HasData\":true,\"Attribute\":\"SATA downshift error count\",\"Current\":100,\"Worst\":100,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":183},{\"HasData\":true,\"Attribute\":\"End-to-End error\",\"Current\":98,\"Worst\":98,\"Threshold\":97,\"Data\":2,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":184},{\"HasData\":true,\"Attribute\":\"Reported Uncorrectable Errors\",\"Current\":100,\"Worst\":99,\"Threshold\":0,\"Data\":2,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":187},{\"HasData\":true,\"Attribute\":\"Command Timeout\",\"Current\":100,\"Worst\":40,\"Threshold\":0,\"Data\":64,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":188},{\"HasData\":true,\"Attribute\":\"Airflow Temperature\",\"Current\":61,\"Worst\":47,\"Threshold\":40,\"Data\":673644583,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":190},{\"HasData\":true,\"Attribute\":\"Power-off retract count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":120,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":192},{\"HasData\":true,\"Attribute\":\"Load Cycle Count\",\"Current\":197,\"Worst\":197,\"Threshold\":0,\"Data\":11823,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":193},{\"HasData\":true,\"Attribute\":\"Reallocation count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":196},{\"HasData\":true,\"Attribute\":\"Current pending sector count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":true,\"healthStatus\":0,\"ID\":197},{\"HasData\":true,\"Attribute\":\"Offline scan uncorrectable count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":true,\"healthStatus\":0,\"ID\":198},{\"HasData\":true,\"Attribute\":\"UltraDMA CRC error count\",\"Current\":200,\"Worst\":198,\"Threshold\":0,\"Data\":62,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":199},{\"HasData\":true,\"Attribute\":\"Multi-Zone Error Rate\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":200}],\"healthStatus\":1},{\"Index\":0,\"DeviceId\":\"\\\\\\\\.\\\\PHYSICALDRIVE1\",\"InstanceName\":\"SCSI\\\\DISK\\u0026VEN_WDC\\u0026PROD_WD10EALX-009BA0\\\\5\\u00263955AA6\\u00260\\u0026000000\",\"IsOK\":true,\"Model\":\"WDC WD10EALX-009BA0\",\"Type\":\"IDE\",\"Serial\":\"WD-WCATR9073463\",\"DriverLetter\":null,\"DriverLetters\":[\"D:\",\"K:\"],\"smartList\":[{\"HasData\":true,\"Attribute\":\"Read error rate\",\"Current\":200,\"Worst\":200,\"Threshold\":51,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":1},{\"HasData\":true,\"Attribute\":\"Spin-Up time\",\"Current\":180,\"Worst\":177,\"Threshold\":21,\"Data\":3975,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":3},{\"HasData\":true,\"Attribute\":\"Start/Stop count\",\"Current\":100,\"Worst\":100,\"Threshold\":0,\"Data\":41,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":4},{\"HasData\":true,\"Attribute\":\"Reallocated sector count\",\"Current\":200,\"Worst\":200,\"Threshold\":140,\"Data\":0,\"IsOK\":true,\"customThreshold\":true,\"healthStatus\":0,\"ID\":5},{\"HasData\":true,\"Attribute\":\"Seek error rate\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":7},{\"HasData\":true,\"Attribute\":\"Power-on hours\",\"Current\":88,\"Worst\":88,\"Threshold\":0,\"Data\":9114,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":9},{\"HasData\":true,\"Attribute\":\"Spinup retry count\",\"Current\":100,\"Worst\":253,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":10},{\"HasData\":true,\"Attribute\":\"Recalibration retries\",\"Current\":100,\"Worst\":253,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":11},{\"HasData\":true,\"Attribute\":\"Power cycle count\",\"Current\":100,\"Worst\":100,\"Threshold\":0,\"Data\":38,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":12},{\"HasData\":true,\"Attribute\":\"Power-off retract count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":36,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":192},{\"HasData\":true,\"Attribute\":\"Load Cycle Count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":4,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":193},{\"HasData\":true,\"Attribute\":\"Temperature\",\"Current\":105,\"Worst\":98,\"Threshold\":0,\"Data\":42,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":194},{\"HasData\":true,\"Attribute\":\"Reallocation count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":196},{\"HasData\":true,\"Attribute\":\"Current pending sector count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":49,\"IsOK\":true,\"customThreshold\":true,\"healthStatus\":2,\"ID\":197},{\"HasData\":true,\"Attribute\":\"Offline scan uncorrectable count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":47,\"IsOK\":true,\"customThreshold\":true,\"healthStatus\":2,\"ID\":198},{\"HasData\":true,\"Attribute\":\"UltraDMA CRC error count\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":0,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":199},{\"HasData\":true,\"Attribute\":\"Multi-Zone Error Rate\",\"Current\":200,\"Worst\":200,\"Threshold\":0,\"Data\":50,\"IsOK\":true,\"customThreshold\":false,\"healthStatus\":0,\"ID\":200}],\"healthStatus\":1},{\"Index\":0,\"DeviceId\":\"\\\\\\\\.\\\\PHYSICALDRIVE2\",\"InstanceName\":\"SCSI\\\\DISK\\u0026VEN_NVME\\u0026PROD_CT1000P5SSD8\\\\7\\u00262047A7FE\\u00260\\u0026000000\",\"IsOK\":false,\"Model\":\"CT1000P5SSD8\",\"Type\":\"SCSI\",\"Serial\":\"0000_0000_0000_0001_00A0_7521_2FA0_36EB.\",\"DriverLetter\":null,\"DriverLetters\":[\"C:\"],\"smartList\":[],\"healthStatus\":1}]";
            // The JSON property names must match the HDD and Smart members for the deserializer to
            // fill them.
            List<HDD> hDDs = JsonSerializer.Deserialize<List<HDD>>(jsonString);
            return hDDs;
        }


      
        #endregion

        #region get Session Information
        /// <summary>
        /// Takes a fresh snapshot each call and does not cache it. TotalUDPConnections counts UDP
        /// listeners, since UDP has no connections. On failure the counts keep their defaults.
        /// </summary>
        public async Task<SessionStatus> GetSessionStatus()
        {
            var status = new SessionStatus();
            try
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var tcpConnections = properties.GetActiveTcpConnections();
                status.TotalTCPConnections = tcpConnections.Length;
                var udpListeners = properties.GetActiveUdpListeners();
                status.TotalUDPConnections = udpListeners.Length;
            }
            catch(Exception ex)
            {
                _logger.LogError(ex,"GetSessionStatus error");
            }
            return status;
        }
        #endregion

        /// <summary>
        /// Test Disk property
        /// </summary>
        /// <returns></returns>
        public List<HDD> getTestSMARTDisk()
        {
            // Loads the embedded sample disks and copies each deserialized smartList entry into
            // Attributes under the same id, so both views hold the same Smart objects.
            List<HDD> hDDs = readTestTxtToData();
            foreach (HDD hDD in hDDs)
            {
                foreach (KeyValuePair<int,Smart> attr in hDD.Attributes)
                {
                    if ( hDD.smartList.Any(x => x.ID == attr.Key) )
                    {
                        // Any guarantees a match here, so FirstOrDefault returns the first entry
                        // with that id.
                        Smart smartAttribute = hDD.smartList.Where(x=>x.ID == attr.Key).FirstOrDefault();
                        hDD.Attributes[attr.Key]=   smartAttribute;
                    }
                 }
                var health = hDD.healthStatus;
               


            }
            return hDDs;
           
        }
        #endregion
        #region CPU and Memory Chart

        /// <summary>
        /// Returns the shared OS status, querying WMI only while it is null. It may be the partial
        /// object stored by GetOperatingSystemStatusByOverview.
        /// </summary>
        public async Task<OperatingSystemStatus> GetLocalOperatingSystemStatus()
        {
            try
            {
                if(localOperatingSystemStatus is null)
                    localOperatingSystemStatus = await GetOperatingSystemStatus();
            }
            catch(Exception ex) {
                _logger.LogError(ex,"GetLocalOperatingSystemStatus error");
            }
            return localOperatingSystemStatus;
        }

        /// <summary>
        /// Returns the shared memory status, reading live only while it is null. A failed
        /// GetMemoryStatus returns an uncached zeroed object, which is then stored here.
        /// </summary>
        public async Task<MemoryStatus> GetLocalMemoryStatus()
        {
            try
            {
                if(localMemoryStatus is null)
                    localMemoryStatus = await GetMemoryStatus();
            }
            catch(Exception ex) {
                _logger.LogError(ex,"GetLocalMemoryStatus error");
            }
            return localMemoryStatus;
        }
        /// <summary>
        /// Keeps a sliding window of CPU samples and flags a state change when the window's average
        /// crosses maxCPULoading. For example, with maxMinute 3 and maxCPULoading 80, the history
        /// [70, 90, 95] averages 85, so the flags become Unhealthy|Changed. Adding 20 drops the 70,
        /// giving [90, 95, 20] with an average of 68.3, so the flags become Healthy|Changed.
        /// </summary>
        public void insertCPUStatusHistory(CPUStatus cpuStatus,int maxMinute, int maxCPULoading)
        {
            try {
                // The first sample is always stored and never evaluated; evaluation starts with
                // later samples.
                if(localCPUStatusHistory.Count>0) {
                    // A sample equal to the last stored value is dropped, so the window counts
                    // changes of value rather than calls.
                    if(localCPUStatusHistory.Last().Value!=cpuStatus.Value) {
                        localCPUStatusHistory.Add(cpuStatus);
                        // The average is recomputed over the whole list on every added sample,
                        // only for the log.
                        _logger?.LogInformation("{status} Add CPU Status {value} , Current Avg {avg} ,MaxMinute {maxMinute} ,maxCPU {maxcpu}",currentCPUStatus,cpuStatus.Value,localCPUStatusHistory.Select(x=>x.Value).Average(),maxMinute,maxCPULoading);
                        _logger?.LogInformation("All CPU History "+ string.Join(',', localCPUStatusHistory.Select(x => x.Value).ToList()));
                        // At most one sample is removed per call. If maxMinute shrinks between
                        // calls, the list shortens by one per added sample, and no evaluation runs
                        // until the count equals maxMinute again.
                        if(localCPUStatusHistory.Count>maxMinute)
                            localCPUStatusHistory.RemoveAt(0);
                        // Evaluation runs only when the window is exactly full.
                        if(localCPUStatusHistory.Count==maxMinute)
                        {
                            var avg = localCPUStatusHistory.Average(x => x.Value);
                            if ( avg > maxCPULoading )
                            {
                                // The flags change only on a transition, and Changed is set with
                                // the new state so a reader can tell that something moved. Changed
                                // is never cleared by this method.
                                if ( !currentCPUStatus.HasFlag(NotificationStatus.Unhealthy)  )
                                {
                                    RemoveNotifyStatus(NotificationStatus.Healthy);
                                    AddNotifyStatus(NotificationStatus.Unhealthy);
                                    AddNotifyStatus(NotificationStatus.Changed);
                                }                 
                                    
                            }
                            else 
                            {
                                if(!currentCPUStatus.HasFlag(NotificationStatus.Healthy))
                                {
                                    RemoveNotifyStatus(NotificationStatus.Unhealthy);
                                    AddNotifyStatus(NotificationStatus.Healthy);
                                    AddNotifyStatus(NotificationStatus.Changed);
                                }      
                            }

                        }
                    }
                }
                else
                {
                    localCPUStatusHistory.Add(cpuStatus);
                }
            }
            catch(Exception ex) {
                _logger.LogError(ex,"insertCPUStatusHistory encountered an exception: {message}",ex.Message);
            }
          
        }
        /// <summary>
        /// Clears the window and every flag, so evaluation starts again only after maxMinute
        /// distinct samples.
        /// </summary>
        public void refreshCPUStatusHistory()
        {
            try
            {
                currentCPUStatus = NotificationStatus.None;
                localCPUStatusHistory.Clear();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"refreshCPUStatusHistory encountered an exception: {message}",ex.Message);
            }
        }
        public List<CPUStatus> getLocalCPUStatusHistory()
        {
            // Returns the shared list itself, not a copy, so changes made by a caller alter the
            // history used for evaluation.
            return localCPUStatusHistory;
        }

        public NotificationStatus GetCPUNotificationStatus()
        {
            return currentCPUStatus; 
        }
        public NotificationStatus AddNotifyStatus(NotificationStatus status)
        {
            // OR sets the given bits and keeps the others; for example, Healthy|Changed with
            // Unhealthy added gives Healthy|Changed|Unhealthy.
            currentCPUStatus|=status;
            return currentCPUStatus;
        }
        public NotificationStatus RemoveNotifyStatus(NotificationStatus status)
        {
            // AND with the complement clears only the given bits; for example, Unhealthy|Changed
            // minus Unhealthy leaves Changed.
            currentCPUStatus = currentCPUStatus & ~status;
            return currentCPUStatus;
        }
        #endregion
        /// <summary>
        /// Reads the UUID of the first Win32_ComputerSystemProduct row. A missing row, a missing
        /// key or a WMI failure returns the all-F placeholder instead.
        /// </summary>
        public async Task<string> GetMachineUUID()
        {
            string UUID = "";
            try
            {
                dynamic computerSys = GetObject("SELECT * FROM Win32_ComputerSystemProduct");
                UUID = (computerSys as IDictionary<String , dynamic>)["UUID"].ToString();
            }
            catch(Exception ex)
            {
                _logger.LogWarning(ex,"Get UUID error");
                UUID= "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
            }
            return UUID;
        }

        /// <summary>
        /// A string longer than maxChars keeps its first maxChars − 3 characters plus "...", so the
        /// result is exactly maxChars long. For example, a 10-character value with maxChars 8 keeps
        /// 5 characters and adds "...". A null value throws, and so does a maxChars below 3 when
        /// truncation is needed.
        /// </summary>
        internal static string Truncate(string value, int maxChars)
        {
            if(value.Length > maxChars)
                return value.Substring(0, maxChars - 3) + "...";
            return value;
        }
    }
}
