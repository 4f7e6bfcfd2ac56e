using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.ServiceAPILib.Util;

namespace Meltalix.Shared.ServiceAPILib.Services;

/// <summary>
/// Client of the Linux NVR health API at http://{ip}:{port}/api/nvr/... with the NVR account the
/// device tree carries (hex password). Only the VSSDevice calls are served.
/// </summary>
public class NVRService : INVRService
{
    private readonly ILogger<NVRService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Last cyber-security reading per NVR node UID, taken from each health response.
    /// </summary>
    private readonly ConcurrentDictionary<string, CyberSecurity> _lastCyberSecurity = new();

    public NVRService(ILogger<NVRService> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Null when the NVR does not answer; a health response becomes the baseline GetCyberSecurity
    /// returns next.
    /// </summary>
    public async Task<NvrHealthStatusResp> GetNVRHealth(VSSDevice device)
    {
        var health = await Get<NvrHealthStatusResp>(device, "health");
        if (health?.cyberSecurity != null)
        {
            _lastCyberSecurity[device.nodeUID] = health.cyberSecurity;
        }
        return health;
    }

    /// <summary>
    /// Null when the NVR does not answer; otherwise the counters of the last health response (the
    /// NVR's own when there is none yet), so that a rise between two runs is seen once by
    /// comparing with the health read next.
    /// </summary>
    public async Task<CyberSecurity> GetCyberSecurity(VSSDevice device)
    {
        var cyberSecurity = await Get<CyberSecurity>(device, "cyberSecurity");
        return cyberSecurity == null ? null : _lastCyberSecurity.GetOrAdd(device.nodeUID, cyberSecurity);
    }

    public async Task<List<ChannelStatus>> GetChannelStatuses(VSSDevice device)
    {
        return await Get<List<ChannelStatus>>(device, "channelStatus") ?? new List<ChannelStatus>();
    }

    /// <summary>
    /// Copies the sections and counts the channels by recording status, camera status and
    /// recording mode.
    /// </summary>
    public Task<NVRRespStats> GetNVRRespStats(NvrHealthStatusResp nvrHealthStatusResp)
    {
        var channels = nvrHealthStatusResp.channelStatus ?? new List<ChannelStatus>();
        return Task.FromResult(new NVRRespStats
        {
            cpuUsage = nvrHealthStatusResp.cpuUsage,
            memoryUsage = nvrHealthStatusResp.memoryUsage,
            nvrInfo = nvrHealthStatusResp.nvrInfo,
            storage = nvrHealthStatusResp.storage,
            cyberSecurity = nvrHealthStatusResp.cyberSecurity,
            poeStatus = nvrHealthStatusResp.poeStatus,
            channelStats = new ChannelsStats
            {
                recordingStatusStats = Count(channels, x => x.recording?.status),
                cameraStatusStats = Count(channels, x => x.cameraStatus),
                recordingModeStats = Count(channels, x => x.recording?.mode)
            }
        });
    }

    public Task<NvrHealthStatusResp> GetNVRHealth(DMDevice device) => throw new NotSupportedException();
    public Task<List<ChannelStatus>> GetChannelStatuses(DMDevice device) => throw new NotSupportedException();
    public Task<CyberSecurity> GetCyberSecurity(DMDevice device) => throw new NotSupportedException();
    public Task<NVRSystemKey> GetNVRSystemKey(VSSDevice device) => throw new NotSupportedException();
    public Task<NVRSystemKey> GetNVRSystemKey(DMDevice device) => throw new NotSupportedException();
    public Task<NVRLoginResponse> GetNVRSID(VSSDevice device, string userName, string password) => throw new NotSupportedException();
    public Task<NVRLoginResponse> GetNVRSID(DMDevice device) => throw new NotSupportedException();
    public Task FindMyNVR(VSSDevice device, string userName, string password) => throw new NotSupportedException();
    public Task FindMyNVR(DMDevice device) => throw new NotSupportedException();
    public bool hasNVRHealth(string version) => throw new NotSupportedException();
    public Task<string> GetNVRMac(VSSDevice device) => throw new NotSupportedException();

    private static List<StatsDict> Count(List<ChannelStatus> channels, Func<ChannelStatus, string> key)
    {
        return channels.GroupBy(key).Select(x => new StatsDict { key = x.Key, value = x.Count() }).ToList();
    }

    private async Task<T> Get<T>(VSSDevice device, string path)
    {
        try
        {
            return await _httpClientFactory.CreateClient().GetJsonAsync<T>($"http://{device.ip}:{device.port}/api/nvr/{path}",
                device.user, AuthHelper.FromHexString(device.password));
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"NVRService {path} {device.nodeUID} Exception :" + e.Message);
            return default;
        }
    }
}
