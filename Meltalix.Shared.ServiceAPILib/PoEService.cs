using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.Data.Models;

namespace Meltalix.Shared.ServiceAPILib.Services;

/// <summary>
/// Client for the PoE switches over plain HTTP (PoESwitch.GetAPIUrl). Reads are
/// "cgi/get.cgi?cmd=NAME" and commands "cgi/set.cgi?cmd=NAME". An L2 switch signs in with
/// "cgi/set.cgi?cmd=login" and takes its session id (PoESwitch.sessid) as a "sessid" query value;
/// a Lite switch signs in with "login.cgi" and takes the cookie it set, kept in switchCookie. A
/// reply naming the login page (PoESwitch.needRefresh) means the session expired: the client signs
/// in again and retries once. A switch of unknown type is signed in first, which finds its type.
/// Kept as a singleton: the device tables and the refresh event live here. The named HttpClient
/// must not keep cookies itself (handler UseCookies = false), as each Lite switch has its own
/// cookie.
/// </summary>
public class PoEService : IPoEService
{
    public const string HttpClientName = "PoE";

    private readonly ILogger<PoEService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ConcurrentDictionary<int, (PoESwitch poESwitch, List<PoETableDevice> tableDevices)> _poeDeviceTableDict = new();

    public event Func<Task>? AsyncRefreshRequested;

    public PoEService(ILogger<PoEService> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<bool> RefreshL2Session(PoESwitch poESwitch)
    {
        var request = new PoELoginRequest { login = new PoELoginInfo { username = poESwitch.Username, password = poESwitch.Password } };
        using var response = await Send(poESwitch, HttpMethod.Post, $"cgi/set.cgi?cmd=login&sessid={poESwitch.sessid}", request);
        var body = await response.Content.ReadAsStringAsync();
        // A refused account is sent back to the login page like an expired session.
        var success = response.IsSuccessStatusCode && !poESwitch.needRefresh(body);
        if (!success)
        {
            _logger.LogWarning("RefreshL2Session failed for " + poESwitch.Ip + ":" + poESwitch.Port + " " + body);
        }
        return success;
    }

    public async Task<bool> RefreshLiteSession(PoESwitch poESwitch)
    {
        var request = new PoELoginConfigRequest { users_login_auth = new PoELoginConfigUser { username = poESwitch.Username, password = poESwitch.Password } };
        poESwitch.switchCookie = null;
        using var response = await Send(poESwitch, HttpMethod.Post, "login.cgi", request);
        var body = await response.Content.ReadAsStringAsync();
        var result = response.IsSuccessStatusCode ? JsonSerializer.Deserialize<LitePoELoginResponse>(body) : null;
        if (result?.response?.status != "ok" || !response.Headers.TryGetValues("Set-Cookie", out var cookies))
        {
            _logger.LogWarning("RefreshLiteSession failed for " + poESwitch.Ip + ":" + poESwitch.Port + " " + body);
            return false;
        }
        // Only the name=value part is sent back, as a Cookie header.
        poESwitch.switchCookie = string.Join("; ", cookies.Select(x => x.Split(';')[0]));
        return true;
    }

    public async Task<bool> VaildPoETypeAndRefreshSession(PoESwitch poESwitch)
    {
        switch (poESwitch.PoEType)
        {
            case PoEType.L2:
                return await RefreshL2Session(poESwitch);
            case PoEType.Lite:
                return await RefreshLiteSession(poESwitch);
            default:
                // A switch added without a type (PoEDrawer asks for none) takes the kind that
                // accepts its account, tried Lite first; the type found is stored with it.
                try
                {
                    poESwitch.PoEType = PoEType.Lite;
                    if (await RefreshLiteSession(poESwitch))
                    {
                        return true;
                    }
                    poESwitch.PoEType = PoEType.L2;
                    if (await RefreshL2Session(poESwitch))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, e.Message);
                }
                poESwitch.PoEType = PoEType.Unknown;
                _logger.LogWarning("Unknown PoE type " + poESwitch.PoETypeInt + " for " + poESwitch.Ip);
                return false;
        }
    }

    public Task<SysinfoResp> GetPoESystemInfo(PoESwitch poESwitch)
    {
        return Request<SysinfoResp>(poESwitch, HttpMethod.Get, "cgi/get.cgi?cmd=sys_info", null);
    }

    public Task<PoEIPAddressResp> GetPoEIPAddress(PoESwitch poESwitch)
    {
        return Request<PoEIPAddressResp>(poESwitch, HttpMethod.Get, "cgi/get.cgi?cmd=ip_address", null);
    }

    public Task<PoEStatusResp> GetPoEPortStatus(PoESwitch poESwitch)
    {
        return Request<PoEStatusResp>(poESwitch, HttpMethod.Get, "cgi/get.cgi?cmd=poe_status", null);
    }

    /// <summary>
    /// The switch lists its table per switch in the topology; the devices of all of them are
    /// returned as one list. Null when the switch does not answer.
    /// </summary>
    public async Task<List<PoETableDevice>> GetPoEDevListTableResp(PoESwitch poESwitch)
    {
        var resp = await Request<PoEDevListTableResp>(poESwitch, HttpMethod.Get, "cgi/get.cgi?cmd=dev_list_table", null);
        return resp?.device_list_table?.SelectMany(x => x.device_list ?? new List<PoETableDevice>()).ToList();
    }

    public async Task<bool> SendTopologyCmd(PoESwitch poESwitch, string macAddress, TopologyChangeCMD topologyChangeCMD)
    {
        var request = new TopologyChangeRequest { topology_change = new TopologyChange { mac = macAddress, cmdtype = topologyChangeCMD } };
        var resp = await Request<TopologyChangeResponse>(poESwitch, HttpMethod.Post, "cgi/set.cgi?cmd=topology_change", request);
        return resp != null;
    }

    public Task UpdatePoEDeviceTableDict(PoESwitch poESwitch, List<PoETableDevice> tableDevices)
    {
        _poeDeviceTableDict[poESwitch.Id] = (poESwitch, tableDevices);
        return Task.CompletedTask;
    }

    public Task<(PoESwitch?, PoETableDevice?)> FindPoEByVSSDevice(VSSDevice device)
    {
        foreach (var (poESwitch, tableDevices) in _poeDeviceTableDict.Values)
        {
            var tableDevice = tableDevices?.FirstOrDefault(x => !string.IsNullOrEmpty(device.mac) && string.Equals(x.mac, device.mac, StringComparison.OrdinalIgnoreCase));
            if (tableDevice != null)
            {
                return Task.FromResult<(PoESwitch?, PoETableDevice?)>((poESwitch, tableDevice));
            }
        }
        return Task.FromResult<(PoESwitch?, PoETableDevice?)>((null, null));
    }

    /// <summary>
    /// Null, not an empty list, while no table has been stored for the switch.
    /// </summary>
    public Task<List<PoETableDevice>> GetPoETableDeviceBySwitch(PoESwitch poESwitch)
    {
        return Task.FromResult(_poeDeviceTableDict.TryGetValue(poESwitch.Id, out var entry) ? entry.tableDevices : null);
    }

    public async Task InvokeRequestRefreshAsync()
    {
        var handlers = AsyncRefreshRequested;
        if (handlers == null)
        {
            return;
        }
        foreach (Func<Task> handler in handlers.GetInvocationList())
        {
            await handler();
        }
    }

    /// <summary>
    /// One call with the session; an expired session is renewed and the call made once more.
    /// Null when the switch refuses, fails or keeps sending the login page.
    /// </summary>
    private async Task<T> Request<T>(PoESwitch poESwitch, HttpMethod method, string api, object body) where T : class
    {
        try
        {
            if (poESwitch.PoEType == PoEType.Unknown && !await VaildPoETypeAndRefreshSession(poESwitch))
            {
                return null;
            }
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var sessionApi = poESwitch.PoEType == PoEType.L2 ? api + "&sessid=" + poESwitch.sessid : api;
                using var response = await Send(poESwitch, method, sessionApi, body);
                var content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning(api + " on " + poESwitch.Ip + ":" + poESwitch.Port + " returned " + (int)response.StatusCode + " " + content);
                    return null;
                }
                if (!poESwitch.needRefresh(content))
                {
                    return JsonSerializer.Deserialize<T>(content);
                }
                if (attempt == 0 && !await VaildPoETypeAndRefreshSession(poESwitch))
                {
                    return null;
                }
            }
            _logger.LogWarning(api + " on " + poESwitch.Ip + ":" + poESwitch.Port + " still asks to log in");
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
        }
        return null;
    }

    private async Task<HttpResponseMessage> Send(PoESwitch poESwitch, HttpMethod method, string api, object body)
    {
        using var request = new HttpRequestMessage(method, poESwitch.GetAPIUrl(api));
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        if (poESwitch.PoEType == PoEType.Lite && !string.IsNullOrEmpty(poESwitch.switchCookie))
        {
            request.Headers.Add("Cookie", poESwitch.switchCookie);
        }
        return await _httpClientFactory.CreateClient(HttpClientName).SendAsync(request);
    }
}
