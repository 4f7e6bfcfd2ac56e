/*
 * Wraps the partner portal's REST API and the firmware manifest download. Each portal call builds
 * a fresh HttpClient through GetHMCClient, which reads the portal address from IStoreService every
 * time and adds a bearer header only when a token is passed. Sign-in and token refresh share
 * PostAuthenticate. On a non-success status, each reseller call either throws HMCServiceException,
 * returns null or only logs, depending on the method. The manifest is the one piece of shared
 * state: GetFirmwareManifestResponse always downloads and overwrites the cache entry, and
 * GetCacheFirmwareManifestResponse serves that entry until it expires.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using HealthMonitor.AWS.Service.Service;
using HealthMonitor.Shared.Persistence.Http;
using HealthMonitor.Shared.Persistence.Vortex;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace HealthMonitor.Core.Services;

/// <summary>
/// Partner-portal REST calls over HttpClient. The base URL is IStoreService.GetHMCEndPoint(), the
/// paths are HMCCommand's, and bodies go as camel-case JSON.
/// </summary>
public class HMCService : IHMCService
{
    /// <summary>
    /// Key and lifetime of the single manifest entry in IMemoryCache; passing a TimeSpan to Set
    /// makes the entry expire ten minutes after it was written, whether or not it is read.
    /// </summary>
    private const string FirmwareManifestCacheKey = "FirmwareManifestResponse";
    private static readonly TimeSpan FirmwareManifestCacheTime = TimeSpan.FromMinutes(10);

    private readonly ILogger<HMCService> _logger;
    private readonly IStoreService _storeService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMemoryCache _memoryCache;

    public HMCService(ILogger<HMCService> logger, IStoreService storeService, IHttpClientFactory httpClientFactory, IMemoryCache memoryCache)
    {
        _logger = logger;
        _storeService = storeService;
        _httpClientFactory = httpClientFactory;
        _memoryCache = memoryCache;
    }

    /// <summary>
    /// A null or empty token leaves the Authorization header off, which is how the sign-in, refresh
    /// and logout calls go out without one. The base address is read from the store on each call,
    /// so a changed endpoint applies to the next request.
    /// </summary>
    private async Task<HttpClient> GetHMCClient(string? token = null)
    {
        var client = _httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(await _storeService.GetHMCEndPoint());
        if (!string.IsNullOrEmpty(token))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }

    /// <summary>
    /// A refused sign-in comes back with its error filled (ErrorCodeType code); a reply without a
    /// body error gets Unknown_ERROR with the HTTP status.
    /// </summary>
    private async Task<AuthenticateResponse> PostAuthenticate(string path, object request)
    {
        using var client = await GetHMCClient();
        using var response = await client.PostAsJsonAsync(path, request);
        // The body is read before the status is checked, so a refusal that carries its own error
        // object is returned as the portal sent it.
        var authenticateResponse = await response.Content.ReadFromJsonAsync<AuthenticateResponse>();
        // Example: a 500 reply whose body has no error becomes code Unknown_ERROR with detail
        // "InternalServerError", the HttpStatusCode name.
        if (!response.IsSuccessStatusCode && authenticateResponse?.error == null)
        {
            authenticateResponse = new AuthenticateResponse
            {
                error = new Error { code = ErrorCodeType.Unknown_ERROR, detail = response.StatusCode.ToString(), timestamp = DateTime.UtcNow }
            };
        }
        if (authenticateResponse.error != null)
        {
            _logger.LogWarning("HMCService {Path} refused : {Code} {Detail}", path, authenticateResponse.error.code, authenticateResponse.error.detail);
        }
        return authenticateResponse;
    }

    public Task<AuthenticateResponse> GetResellerAuthenticateResponse(AuthenticateRequest authenticateRequest)
    {
        return PostAuthenticate(HMCCommand.RESELLER_AUTH, authenticateRequest);
    }

    public Task<AuthenticateResponse> RefreshResellerToken(RefreshTokenRequest refreshTokenRequest)
    {
        return PostAuthenticate(HMCCommand.RESELLER_REFRESHTOKEN, refreshTokenRequest);
    }

    public async Task<List<Organization>> GetResellerOrganizations(string token, bool withSite)
    {
        using var client = await GetHMCClient(token);
        // bool.ToString gives "True" or "False", lowered here to the "true" or "false" form used
        // in the query string.
        using var response = await client.GetAsync($"{HMCCommand.RESELLER_ORGANIZATIONS}?withSite={withSite.ToString().ToLower()}");
        if (!response.IsSuccessStatusCode)
        {
            throw new HMCServiceException($"GetResellerOrganizations failed. Status code: {response.StatusCode}");
        }
        // A successful reply whose JSON body is null yields an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<Organization>>() ?? new List<Organization>();
    }

    /// <summary>
    /// Gives null when the portal refuses, so the caller shows its failure message.
    /// </summary>
    public async Task<AddOBMServiceResponse> AddOBMServiceToVPP(AddOBMServiceRequest addOBMServiceRequest, string orgId, string siteId, string token)
    {
        using var client = await GetHMCClient(token);
        // orgId and siteId fill the placeholders of the path format, in that order.
        using var response = await client.PostAsJsonAsync(string.Format(HMCCommand.RESELLER_ADD_OBMSERVICES, orgId, siteId), addOBMServiceRequest);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("AddOBMServiceToVPP failed. Status code: {StatusCode}", response.StatusCode);
            return null;
        }
        return await response.Content.ReadFromJsonAsync<AddOBMServiceResponse>();
    }

    /// <summary>
    /// Returns the given items, each failed one with its error (the reply's reason as detail),
    /// matched back by mac.
    /// </summary>
    public async Task<List<DeviceItem>> BatchAddDevice(string organizationID, string siteId, List<DeviceItem> deviceItems, string token)
    {
        using var client = await GetHMCClient(token);
        // Every device goes out under the same organization and site, with only its mac taken from
        // the item.
        var request = new VortexBatchAddRequest
        {
            items = deviceItems.Select(x => new VortexBatchAddItem { mac = x.mac, organizationID = organizationID, siteID = siteId }).ToList()
        };
        using var response = await client.PostAsJsonAsync(string.Format(HMCCommand.RESELLER_ADD_DEVICES, organizationID, siteId), request);
        if (!response.IsSuccessStatusCode)
        {
            throw new HMCServiceException($"BatchAddDevice failed. Status code: {response.StatusCode}");
        }
        var batchAddResponse = await response.Content.ReadFromJsonAsync<VortexBatchAddResponse>();
        // A reply without failedItems counts as all added. Example: sending A and B with
        // failedItems [{mac: B, reason: "exists"}] sets B.error to Unknown_ERROR with detail
        // "exists" and leaves A untouched.
        foreach (var failedItem in batchAddResponse?.failedItems ?? new List<VortexBatchAddFailedItem>())
        {
            // Every item with that mac gets the error, and items not named keep whatever error
            // they already had; the caller's list itself is changed and returned.
            foreach (var deviceItem in deviceItems.Where(x => x.mac == failedItem.mac))
            {
                deviceItem.error = new Error { code = ErrorCodeType.Unknown_ERROR, detail = failedItem.reason, timestamp = DateTime.UtcNow };
            }
        }
        return deviceItems;
    }

    /// <summary>
    /// Returns the reply body as it came.
    /// </summary>
    public async Task<string> BatchDeleteDevice(string organizationID, string siteId, List<DeviceItem> deviceItems, string token)
    {
        using var client = await GetHMCClient(token);
        // Same path format as the add, sent with the DELETE method; HttpClient has no DeleteAsync
        // that takes a body, so a request message carries the mac list as JSON content.
        using var request = new HttpRequestMessage(HttpMethod.Delete, string.Format(HMCCommand.RESELLER_ADD_DEVICES, organizationID, siteId))
        {
            Content = JsonContent.Create(new VortexBatchDeleteRequest { items = deviceItems.Select(x => new VortexBatchDeleteItem { mac = x.mac }).ToList() })
        };
        using var response = await client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            throw new HMCServiceException($"BatchDeleteDevice failed. Status code: {response.StatusCode}");
        }
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Failures are logged and not thrown, so a portal that cannot be reached does not block
    /// unlinking this machine.
    /// </summary>
    public async Task LogoutOBMServiceInVPP(string deviceId, string machineUUID)
    {
        try
        {
            using var client = await GetHMCClient();
            // Sent without a token; the anonymous object serializes to a body with deviceId and
            // machineUUID properties.
            using var response = await client.PostAsJsonAsync(HMCCommand.RESELLER_REMOVE_OBMSERVICES, new { deviceId, machineUUID });
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("LogoutOBMServiceInVPP failed. Status code: {StatusCode}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LogoutOBMServiceInVPP Exception :" + ex.Message);
        }
    }

    /// <summary>
    /// Reads the manifest from the firmware host and refreshes the cached copy.
    /// </summary>
    public async Task<FirmwareManifestResponse> GetFirmwareManifestResponse()
    {
        // A plain factory client with no base address, so the manifest URI from the store has to
        // be absolute.
        using var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MELTALIX/hma");
        // GetFromJsonAsync throws on a non-success status, so a failed download reaches the caller
        // and leaves any cached copy in place.
        var manifestResponse = await client.GetFromJsonAsync<FirmwareManifestResponse>(_storeService.GetSupportModelListUri());
        _memoryCache.Set(FirmwareManifestCacheKey, manifestResponse, FirmwareManifestCacheTime);
        return manifestResponse;
    }

    public async Task<FirmwareManifestResponse> GetCacheFirmwareManifestResponse()
    {
        // Two callers that miss at the same time both download, and the later write replaces the
        // cache entry.
        if (_memoryCache.TryGetValue(FirmwareManifestCacheKey, out FirmwareManifestResponse manifestResponse))
        {
            return manifestResponse;
        }
        return await GetFirmwareManifestResponse();
    }
}
