/*
 * Declares the main VSS contract for reading device trees, recording modes, HDD info and SMTP
 * servers, computing device statistics, filtering devices and raising local refresh events. Its
 * usings bring in the cache, query and statistics interfaces, which cover the same concerns.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Services.Cache;
using Meltalix.Shared.ServiceAPILib.Services.Query;
using Meltalix.Shared.ServiceAPILib.Services.Statistics;

namespace Meltalix.Shared.ServiceAPILib.Services;

public interface IVSSService
{
    //#####################################################################
    // Function
    //#####################################################################
    Task<HMdeviceTreeResp> GetHMdeviceTree(VSSServer server);
    /// <summary>
    /// Only the local variants take a cache flag, like the useCache parameter of the cache
    /// service's GetOrCreate methods.
    /// </summary>
    Task<HMdeviceTreeResp> GetLocalHMdeviceTree(VSSServer localVSServer, bool cache);
    Task<List<RecordingMode>> GetRecordingModes(VSSServer server);
    Task<List<RecordingMode>> GetRelayRecordingMode(VSSServer server, string uid);

    Task<List<ServerHDDInfo>> GetServerHDDInfos(VSSServer server);
    Task<List<ServerHDDInfo>> GetLocalServerHDDInfos(VSSServer localVSServer, bool cache);

    Task<List<SMTPServer>> GetSMTPServers(VSSServer server);

    Task<DeviceExtendInfo> GetStats(HMdeviceTreeResp deviceTreeResp);

    Task<DeviceExtendInfo> GetStats(VSSDevice subStationDevice);

    /// <summary>
    /// The result is nullable, so callers must handle a UID that has no match.
    /// </summary>
    Task<VSSDevice?> QueryVSSDeviceFromCache(string nodeUID);

    /// <summary>
    /// FilterDevices is synchronous but FilterDeviceByType returns a Task, so callers must await
    /// only the latter.
    /// </summary>
    List<VSSDevice> FilterDevices(HMdeviceTreeResp hMdeviceTreeResp, VSSDeviceType deviceType);
    Task<List<VSSDevice>> FilterDeviceByType(List<VSSDevice> devices, DeviceFilterType deviceFilterType);

    event Func<Task>? AsyncLocalVSSRefreshRequested;
    Task InvokeLocalVSSRequestRefreshAsync();

    event Func<Task>? AsyncLocalVSSRecordingGroupRefreshRequested;
    Task InvokeLocalVSSRecordingGroupRefreshAsync();
}
