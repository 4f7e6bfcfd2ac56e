/*
 * Keeps WQL query strings for WMI classes in WMIQuery and, in WMIObj, the property names used to
 * read their result rows, where Proc_ keys belong to processor rows and OS_ keys to
 * Win32_OperatingSystem rows. Rows are read by property name, and a name resolves only when the
 * query selected that column.
 */
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Shared.Dto;

public class WMIQuery {
    /// <summary>
    /// Selects only Name, so WMIObj.Proc_LoadPercentage cannot be read from its rows.
    /// </summary>
    public const string Processor = "SELECT Name FROM Win32_Processor";
    /// <summary>
    /// Formatted performance data holds already computed rates and percentages; the _Total filter
    /// keeps the single instance that aggregates all processors instead of one row per core.
    /// </summary>
    public const string AllPerfOS_Processor = "SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'";
    /// <summary>
    /// Returns one row per running process plus the _Total and Idle instances, which can be many
    /// rows; the trailing space lets a WHERE clause be appended without a separator.
    /// </summary>
    public const string AllPerfOS_Process = "SELECT * FROM Win32_PerfFormattedData_PerfProc_Process ";
    /// <summary>
    /// Selects every column, which is what a fully populated OperatingSystemStatus needs.
    /// </summary>
    public const string OperatingSystem = "SELECT * FROM Win32_OperatingSystem";
    /// <summary>
    /// Selects exactly the six memory columns that MemoryStatus carries, all in kilobytes, which
    /// keeps each poll lighter than the full OperatingSystem query.
    /// </summary>
    public const string OperatingSystem_Memory = "SELECT  TotalVisibleMemorySize, TotalVirtualMemorySize, FreePhysicalMemory, FreeVirtualMemory, FreeSpaceInPagingFiles, MaxProcessMemorySize FROM Win32_OperatingSystem";
    /// <summary>
    /// Only CSName and LastBootUpTime, enough for a machine name and boot time.
    /// </summary>
    public const string OperatingSystem_Super_Lite = "SELECT CSName,LastBootUpTime FROM Win32_OperatingSystem";
    /// <summary>
    /// Model is not listed because Win32_OperatingSystem does not expose it; a caller must not read
    /// it from this result.
    /// </summary>
    public const string OperatingSystem_Lite = "SELECT Caption,CSName,LastBootUpTime,Manufacturer,OSArchitecture,SystemDrive,Version FROM Win32_OperatingSystem";
    /// <summary>
    /// Win32_ComputerSystem supplies Model, which the operating system queries lack.
    /// </summary>
    public const string ComputerSystem = "SELECT * FROM Win32_ComputerSystem";
    public const string LogicalDisks = "SELECT * FROM Win32_LogicalDisk";

    /// <summary>
    /// Win32_ComputerSystemProduct supplies the UUID stored in OperatingSystemStatus.
    /// </summary>
    public const string ComputerSystemProduct = "SELECT * FROM Win32_ComputerSystemProduct";
    /// <summary>
    /// One row per interface with per-second byte and packet counters whose names match
    /// NetworkStatus properties such as BytesTotalPersec and PacketsReceivedErrors.
    /// </summary>
    public const string NetworkInterface = "SELECT * FROM Win32_PerfFormattedData_Tcpip_NetworkInterface";
    /// <summary>
    /// Win32_NetworkAdapter lists adapters including virtual and disconnected ones, with fields
    /// such as MACAddress and Speed.
    /// </summary>
    public const string NetworkAdapter = "SELECT * FROM Win32_NetworkAdapter";
}

/// <summary>
/// Property-name keys for indexing WMI result rows; Proc_Name and OS_Name are the same string,
/// since both classes call that column Name.
/// </summary>
public class WMIObj {

    public const string Proc_Name = "Name";
    public const string Proc_LoadPercentage = "LoadPercentage";
    public const string OS_BootDevice = "BootDevice";
    public const string OS_BuildNumber = "BuildNumber";
    public const string OS_BuildType = "BuildType";
    public const string OS_Caption = "Caption";
    public const string OS_CodeSet = "CodeSet";
    public const string OS_CountryCode = "CountryCode";
    public const string OS_CreationClassName = "CreationClassName";
    public const string OS_CSCreationClassName = "CSCreationClassName";
    public const string OS_CSDVersion = "CSDVersion";
    public const string OS_CSName = "CSName";
    public const string OS_CurrentTimeZone = "CurrentTimeZone";
    public const string OS_Debug = "Debug";
    public const string OS_Distributed = "Distributed";
    public const string OS_EncryptionLevel = "EncryptionLevel";
    public const string OS_ForegroundApplicationBoost = "ForegroundApplicationBoost";
    public const string OS_FreePhysicalMemory = "FreePhysicalMemory";
    public const string OS_FreeSpaceInPagingFiles = "FreeSpaceInPagingFiles";
    public const string OS_FreeVirtualMemory = "FreeVirtualMemory";
    public const string OS_InstallDate = "InstallDate";
    public const string OS_LargeSystemCache = "LargeSystemCache";
    public const string OS_LastBootUpTime = "LastBootUpTime";
    public const string OS_LocalDateTime = "LocalDateTime";
    public const string OS_Locale = "Locale";
    public const string OS_Manufacturer = "Manufacturer";
    public const string OS_MaxNumberOfProcesses = "MaxNumberOfProcesses";
    public const string OS_MaxProcessMemorySize = "MaxProcessMemorySize";
    public const string OS_MUILanguages = "MUILanguages";
    public const string OS_Name = "Name";
    public const string OS_NumberOfLicensedUsers = "NumberOfLicensedUsers";
    public const string OS_NumberOfProcesses = "NumberOfProcesses";
    public const string OS_NumberOfUsers = "NumberOfUsers";
    public const string OS_OperatingSystemSKU = "Operating";
    public const string OS_Organization = "Organization";
    public const string OS_OSArchitecture = "OSArchitecture";
    public const string OS_OSLanguage = "OSLanguage";
    public const string OS_OSProductSuite = "OSProductSuite";
    public const string OS_OSType = "OSType";
    public const string OS_OtherTypeDescription = "OtherTypeDescription";
    public const string OS_PAEEnabled = "PAEEnabled";
    public const string OS_PlusProductID = "PlusProductID";
    public const string OS_PlusVersionNumber = "PlusVersionNumber";
    public const string OS_PortableOperatingSystem = "PortableOperatingSystem";
    public const string OS_Primary = "Primary";
    public const string OS_ProductType = "ProductType";
    public const string OS_RegisteredUser = "RegisteredUser";
    public const string OS_SerialNumber = "SerialNumber";
    public const string OS_ServicePackMajorVersion = "ServicePackMajorVersion";
    public const string OS_ServicePackMinorVersion = "ServicePackMinorVersion";
    public const string OS_SizeStoredInPagingFiles = "SizeStoredInPagingFiles";
    public const string OS_Status = "Status";
    public const string OS_SuiteMask = "SuiteMask";
    public const string OS_SystemDevice = "SystemDevice";
    public const string OS_SystemDirectory = "SystemDirectory";
    public const string OS_SystemDrive = "SystemDrive";
    public const string OS_TotalSwapSpaceSize = "TotalSwapSpaceSize";
    public const string OS_TotalVirtualMemorySize = "TotalVirtualMemorySize";
    public const string OS_TotalVisibleMemorySize = "TotalVisibleMemorySize";
    public const string OS_Version = "Version";
    public const string OS_WindowsDirectory = "WindowsDirectory";

}
