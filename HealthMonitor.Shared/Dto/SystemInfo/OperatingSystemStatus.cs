/*
 * Mirrors most of the Win32_OperatingSystem WMI class property by property, and WMIObj's OS_
 * constants name the matching source columns. Each property carries the same caption in Display
 * and DisplayName, so a label change must be made in both. Model and UUID are not
 * Win32_OperatingSystem properties, so they have to come from another query than the operating
 * system ones.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace HealthMonitor.Shared.Dto.SystemInfo;
public class OperatingSystemStatus {

    [Display(Name = "Boot device")]
    [DisplayName("Boot device")]
    
    public string BootDevice { get; set; }

    /// <summary>
    /// Win32_ComputerSystem, which WMIQuery.ComputerSystem reads, exposes a Model property; the
    /// operating system class has none.
    /// </summary>
    [Display(Name = "Model")]
    [DisplayName("Model")]
    public string Model { get; set; }


    /// <summary>
    /// WMI returns BuildNumber as a string, so whatever fills this int has to parse it; a
    /// non-numeric value cannot be stored here.
    /// </summary>
    [Display(Name = "Build number")]
    [DisplayName("Build number")]
    public int BuildNumber { get; set; }

    [Display(Name = "Build type")]
    [DisplayName("Build type")]
    public string BuildType { get; set; }

    /// <summary>
    /// Selected by OperatingSystem_Lite along with CSName, LastBootUpTime, Manufacturer,
    /// OSArchitecture, SystemDrive and Version, so these can be filled without a full SELECT *.
    /// </summary>
    [Display(Name = "OS family")]
    [DisplayName("OS family")]
    public string Caption { get; set; }

    [Display(Name = "Code set")]
    [DisplayName("Code set")]
    public string CodeSet { get; set; }

    [Display(Name = "Country code")]
    [DisplayName("Country code")]
    public string CountryCode { get; set; }

    [Display(Name = "Creation class name")]
    [DisplayName("Creation class name")]
    public string CreationClassName { get; set; }

    [Display(Name = "CS creation class name")]
    [DisplayName("CS creation class name")]
    public string CSCreationClassName { get; set; }

    [Display(Name = "CS version")]
    [DisplayName("CS version")]
    public string CSDVersion { get; set; }

    /// <summary>
    /// CSName and LastBootUpTime are the only columns WMIQuery.OperatingSystem_Super_Lite selects,
    /// so a caller using that query can fill only these two.
    /// </summary>
    [Display(Name = "System name")]
    [DisplayName("System name")]
    public string CSName { get; set; }

    /// <summary>
    /// WMI gives this as the offset from UTC in minutes, for example -300 for five hours behind,
    /// not in hours.
    /// </summary>
    [Display(Name = "Current time zone")]
    [DisplayName("Current time zone")]
    public int CurrentTimeZone { get; set; }

    [Display(Name = "Debug")]
    [DisplayName("Debug")]
    public bool Debug { get; set; }

    [Display(Name = "Distributed")]
    [DisplayName("Distributed")]
    public bool Distributed { get; set; }

    [Display(Name = "Encryption level")]
    [DisplayName("Encryption level")]
    public uint EncryptionLevel { get; set; }

    [Display(Name = "Foreground application boost")]
    [DisplayName("Foreground application boost")]
    public byte ForegroundApplicationBoost { get; set; }

    /// <summary>
    /// Win32_OperatingSystem reports this and the other memory, paging and swap sizes in this class
    /// in kilobytes, so 8,388,608 here means 8 GiB.
    /// </summary>
    [Display(Name = "Free physical memory")]
    [DisplayName("Free physical memory")]
    public ulong FreePhysicalMemory { get; set; }

    [Display(Name = "Free space in paging files")]
    [DisplayName("Free space in paging files")]
    public ulong FreeSpaceInPagingFiles { get; set; }

    [Display(Name = "Free virtual memory")]
    [DisplayName("Free virtual memory")]
    public ulong FreeVirtualMemory { get; set; }

    /// <summary>
    /// WMI returns InstallDate, LastBootUpTime and LocalDateTime as DMTF datetime strings, which
    /// must be converted, for instance with ManagementDateTimeConverter.ToDateTime, before they fit
    /// these DateTime properties.
    /// </summary>
    [Display(Name = "Install date")]
    [DisplayName("Install date")]
    public DateTime InstallDate { get; set; }

    [Display(Name = "Large system cache")]
    [DisplayName("Large system cache")]
    public uint LargeSystemCache { get; set; }

    /// <summary>
    /// Holds the moment the system last started rather than a duration; elapsed uptime is the
    /// current time minus this value.
    /// </summary>
    [Display(Name = "Uptime")]
    [DisplayName("Uptime")]
    public DateTime LastBootUpTime { get; set; }

    [Display(Name = "Local date time")]
    [DisplayName("Local date time")]
    public DateTime LocalDateTime { get; set; }

    [Display(Name = "Locale")]
    [DisplayName("Locale")]
    public string Locale { get; set; }

    [Display(Name = "Manufacturer")]
    [DisplayName("Manufacturer")]
    public string Manufacturer { get; set; }

    [Display(Name = "Max number of processes")]
    [DisplayName("Max number of processes")]
    public uint MaxNumberOfProcesses { get; set; }

    [Display(Name = "Max process memory size")]
    [DisplayName("Max process memory size")]
    public ulong MaxProcessMemorySize { get; set; }

    [Display(Name = "Name")]
    [DisplayName("Name")]
    public string Name { get; set; }

    [Display(Name = "Number of licensed users")]
    [DisplayName("Number of licensed users")]
    public uint NumberOfLicensedUsers { get; set; }

    [Display(Name = "Number of processes")]
    [DisplayName("Number of processes")]
    public uint NumberOfProcesses { get; set; }

    [Display(Name = "Number of users")]
    [DisplayName("Number of users")]
    public uint NumberOfUsers { get; set; }

    /// <summary>
    /// Kept as the raw numeric code; OSLanguage, OSProductSuite, OSType and ProductType are
    /// likewise numbers, so a view has to map them to text itself.
    /// </summary>
    [Display(Name = "Operating system SKU")]
    [DisplayName("Operating system SKU")]
    public uint OperatingSystemSKU { get; set; }

    [Display(Name = "Organization")]
    [DisplayName("Organization")]
    public string Organization { get; set; }

    [Display(Name = "OS architecture")]
    [DisplayName("OS architecture")]
    public string OSArchitecture { get; set; }

    [Display(Name = "OS language")]
    [DisplayName("OS language")]
    public uint OSLanguage { get; set; }

    [Display(Name = "OS product suite")]
    [DisplayName("OS product suite")]
    public uint OSProductSuite { get; set; }

    [Display(Name = "OS type")]
    [DisplayName("OS type")]
    public ushort OSType { get; set; }

    [Display(Name = "Other type description")]
    [DisplayName("Other type description")]
    public string OtherTypeDescription { get; set; }

    [Display(Name = "PAE enabled")]
    [DisplayName("PAE enabled")]
    public bool PAEEnabled { get; set; }

    [Display(Name = "Plus product ID")]
    [DisplayName("Plus product ID")]
    public string PlusProductID { get; set; }

    [Display(Name = "Plus version number")]
    [DisplayName("Plus version number")]
    public string PlusVersionNumber { get; set; }

    [Display(Name = "Portable operating system")]
    [DisplayName("Portable operating system")]
    public bool PortableOperatingSystem { get; set; }

    [Display(Name = "Primary")]
    [DisplayName("Primary")]
    public bool Primary { get; set; }

    [Display(Name = "Product type")]
    [DisplayName("Product type")]
    public uint ProductType { get; set; }

    [Display(Name = "Registered user")]
    [DisplayName("Registered user")]
    public string RegisteredUser { get; set; }

    [Display(Name = "Serial number")]
    [DisplayName("Serial number")]
    public string SerialNumber { get; set; }

    [Display(Name = "Service pack major version")]
    [DisplayName("Service pack major version")]
    public ushort ServicePackMajorVersion { get; set; }

    [Display(Name = "Service pack minor version")]
    [DisplayName("Service pack minor version")]
    public ushort ServicePackMinorVersion { get; set; }

    [Display(Name = "Size stored in paging files")]
    [DisplayName("Size stored in paging files")]
    public ulong SizeStoredInPagingFiles { get; set; }

    [Display(Name = "Status")]
    [DisplayName("Status")]
    public string Status { get; set; }

    /// <summary>
    /// A bit mask rather than a single code, so several flags can be set at once.
    /// </summary>
    [Display(Name = "Suite mask")]
    [DisplayName("Suite mask")]
    public uint SuiteMask { get; set; }

    [Display(Name = "System device")]
    [DisplayName("System device")]
    public string SystemDevice { get; set; }

    [Display(Name = "System directory")]
    [DisplayName("System directory")]
    public string SystemDirectory { get; set; }

    [Display(Name = "System drive")]
    [DisplayName("System drive")]
    public string SystemDrive { get; set; }

    [Display(Name = "Total swap space size")]
    [DisplayName("Total swap space size")]
    public ulong TotalSwapSpaceSize { get; set; }

    [Display(Name = "Total virtual memory size")]
    [DisplayName("Total virtual memory size")]
    public ulong TotalVirtualMemorySize { get; set; }

    /// <summary>
    /// Usable physical memory; MemoryStatus carries the same column, and dividing free physical
    /// memory by it gives the free share, e.g. 4,194,304 of 16,777,216 kilobytes is 25 percent
    /// free.
    /// </summary>
    [Display(Name = "Total visible memory size")]
    [DisplayName("Total visible memory size")]
    public ulong TotalVisibleMemorySize { get; set; }

    [Display(Name = "OS version")]
    [DisplayName("OS version")]
    public string Version { get; set; }

    [Display(Name = "Windows directory")]
    [DisplayName("Windows directory")]
    public string WindowsDirectory { get; set; }


    /// <summary>
    /// Win32_ComputerSystemProduct, which WMIQuery.ComputerSystemProduct reads, exposes a UUID
    /// property; the operating system class does not.
    /// </summary>
    [Display(Name = "UUID")]
    [DisplayName("UUID")]
    public string UUID { get; set; }
}
