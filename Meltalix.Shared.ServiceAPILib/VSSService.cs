using Microsoft.Extensions.Logging;

using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Util;

namespace Meltalix.Shared.ServiceAPILib.Services;

/// <summary>
/// Client of the local VSS server's HTTP API (JSON bodies, basic auth with the server account).
/// The last tree and disk list fetched are kept and handed out as shared instances.
/// </summary>
public class VSSService : IVSSService
{
    private readonly ILogger<VSSService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private HMdeviceTreeResp _tree;
    private List<ServerHDDInfo> _hddInfos;

    public VSSService(ILogger<VSSService> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    public event Func<Task>? AsyncLocalVSSRefreshRequested;
    public event Func<Task>? AsyncLocalVSSRecordingGroupRefreshRequested;

    public Task<HMdeviceTreeResp> GetHMdeviceTree(VSSServer server) => GetLocalHMdeviceTree(server, false);

    /// <summary>
    /// A server that cannot be read gives a tree with connected false and no children, which is
    /// kept like any other, so callers see the server go down once.
    /// </summary>
    public async Task<HMdeviceTreeResp> GetLocalHMdeviceTree(VSSServer localVSServer, bool cache)
    {
        if (cache && _tree != null)
        {
            return _tree;
        }
        var tree = await Get<HMdeviceTreeResp>(localVSServer, "api/deviceTree");
        tree ??= new HMdeviceTreeResp
        {
            connected = false,
            children = new List<VSSDevice>(),
            ip = localVSServer.ip,
            port = localVSServer.port,
            nodeUID = _tree?.nodeUID,
            name = _tree?.name
        };
        tree.children ??= new List<VSSDevice>();
        _tree = tree;
        return tree;
    }

    public async Task<List<RecordingMode>> GetRecordingModes(VSSServer server)
    {
        return await Get<List<RecordingMode>>(server, "api/recordingModes") ?? new List<RecordingMode>();
    }

    public async Task<List<RecordingMode>> GetRelayRecordingMode(VSSServer server, string uid)
    {
        return await Get<List<RecordingMode>>(server, "api/relayRecordingMode?uid=" + Uri.EscapeDataString(uid)) ?? new List<RecordingMode>();
    }

    public Task<List<ServerHDDInfo>> GetServerHDDInfos(VSSServer server) => GetLocalServerHDDInfos(server, false);

    public async Task<List<ServerHDDInfo>> GetLocalServerHDDInfos(VSSServer localVSServer, bool cache)
    {
        if (cache && _hddInfos != null)
        {
            return _hddInfos;
        }
        _hddInfos = await Get<List<ServerHDDInfo>>(localVSServer, "api/hddInfos") ?? new List<ServerHDDInfo>();
        return _hddInfos;
    }

    public async Task<List<SMTPServer>> GetSMTPServers(VSSServer server)
    {
        return await Get<List<SMTPServer>>(server, "api/smtpServers") ?? new List<SMTPServer>();
    }

    public Task<DeviceExtendInfo> GetStats(HMdeviceTreeResp deviceTreeResp) => GetStats(ToDevice(deviceTreeResp));

    /// <summary>
    /// Counts the device itself and everything below it: nodes with a server UID as servers, the
    /// others as cameras.
    /// </summary>
    public Task<DeviceExtendInfo> GetStats(VSSDevice subStationDevice)
    {
        var all = Flatten(subStationDevice).Prepend(subStationDevice).ToList();
        var servers = all.Where(x => VSSHelper.CheckModelNameIsServerByUID(x.nodeUID)).ToList();
        var cameras = all.Where(x => !VSSHelper.CheckModelNameIsServerByUID(x.nodeUID)).ToList();
        return Task.FromResult(new DeviceExtendInfo
        {
            serverCount = servers.Count,
            connectedServerCount = servers.Count(x => x.connected),
            disconnectedServerCount = servers.Count(x => !x.connected),
            deviceCount = cameras.Count,
            connectedDeviceCount = cameras.Count(x => x.connected),
            disconnectedDeviceCount = cameras.Count(x => !x.connected),
            recordingDeviceCount = cameras.Count(IsRecording)
        });
    }

    public Task<VSSDevice?> QueryVSSDeviceFromCache(string nodeUID)
    {
        if (_tree == null)
        {
            return Task.FromResult<VSSDevice?>(null);
        }
        var root = ToDevice(_tree);
        return Task.FromResult(Flatten(root).Prepend(root).FirstOrDefault(x => x.nodeUID == nodeUID));
    }

    /// <summary>
    /// Servers include the local server itself; every device listed carries the UID and name of
    /// the server above it in rootUID and rootName.
    /// </summary>
    public List<VSSDevice> FilterDevices(HMdeviceTreeResp hMdeviceTreeResp, VSSDeviceType deviceType)
    {
        var root = ToDevice(hMdeviceTreeResp);
        var isServer = deviceType == VSSDeviceType.Server;
        return Flatten(root).Prepend(root).Where(x => VSSHelper.CheckModelNameIsServerByUID(x.nodeUID) == isServer).ToList();
    }

    public Task<List<VSSDevice>> FilterDeviceByType(List<VSSDevice> devices, DeviceFilterType deviceFilterType)
    {
        return Task.FromResult(devices.Where(x =>
            (!deviceFilterType.HasFlag(DeviceFilterType.Connected) || x.connected) &&
            (!deviceFilterType.HasFlag(DeviceFilterType.Disconnected) || !x.connected) &&
            (!deviceFilterType.HasFlag(DeviceFilterType.Recording) || IsRecording(x)) &&
            (!deviceFilterType.HasFlag(DeviceFilterType.NotRecording) || !IsRecording(x))).ToList());
    }

    public Task InvokeLocalVSSRequestRefreshAsync() => Invoke(AsyncLocalVSSRefreshRequested);

    public Task InvokeLocalVSSRecordingGroupRefreshAsync() => Invoke(AsyncLocalVSSRecordingGroupRefreshRequested);

    private static async Task Invoke(Func<Task>? handlers)
    {
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<Task>>() ?? Enumerable.Empty<Func<Task>>())
        {
            await handler();
        }
    }

    private static bool IsRecording(VSSDevice device) => string.Equals(device.isRecording, DataDef.TRUE, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<VSSDevice> Flatten(VSSDevice parent)
    {
        foreach (var child in parent.children ?? new List<VSSDevice>())
        {
            child.rootUID = parent.nodeUID;
            child.rootName = parent.name;
            yield return child;
            foreach (var device in Flatten(child))
            {
                yield return device;
            }
        }
    }

    /// <summary>
    /// The tree's root, the local server, as a device node (never a Linux NVR).
    /// </summary>
    private static VSSDevice ToDevice(HMdeviceTreeResp tree)
    {
        return new VSSDevice
        {
            nodeUID = tree.nodeUID,
            name = tree.name,
            model = tree.model,
            ip = tree.ip,
            port = tree.port,
            version = tree.version,
            connected = tree.connected,
            processBusy = tree.processBusy,
            isLinuxNVR = false,
            children = tree.children,
            DeviceStats = tree.DeviceStats,
            updateTime = tree.updateTime
        };
    }

    /// <summary>
    /// Null when the server cannot be reached, refuses the account or answers with an error.
    /// </summary>
    private async Task<T> Get<T>(VSSServer server, string path)
    {
        try
        {
            return await _httpClientFactory.CreateClient().GetJsonAsync<T>($"http://{server.ip}:{server.port}/{path}", server.account, server.password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"VSSService {path} Exception :" + e.Message);
            return default;
        }
    }
}
