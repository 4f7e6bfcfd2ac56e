/*
 * Declares calls to a remote service. They cover reseller authentication and token refresh,
 * listing organizations with or without sites, and adding an OBM service or batches of devices
 * under an organization and site. They also cover deleting devices, logging out a device, and
 * getting the firmware manifest either fresh or from cache.
 */
using HealthMonitor.Shared.Persistence.Http;
using HealthMonitor.Shared.Persistence.Vortex;

namespace HealthMonitor.Core.Services;

public interface IHMCService
{
    public Task<AuthenticateResponse> GetResellerAuthenticateResponse(AuthenticateRequest authenticateRequest);
    public Task<AuthenticateResponse> RefreshResellerToken(RefreshTokenRequest refreshTokenRequest);
    public Task<List<Organization>> GetResellerOrganizations(string token,bool withSite);
    public Task<AddOBMServiceResponse> AddOBMServiceToVPP(AddOBMServiceRequest addOBMServiceRequest,string orgId, string siteId, string token);
    public Task<List<DeviceItem>> BatchAddDevice(string organizationID,string siteId, List<DeviceItem> deviceItems, string token);
    public Task<string> BatchDeleteDevice(string organizationID,string siteId, List<DeviceItem> deviceItems, string token);
    public Task LogoutOBMServiceInVPP(string deviceId, string machineUUID);
    public Task<FirmwareManifestResponse> GetFirmwareManifestResponse();
    public Task<FirmwareManifestResponse> GetCacheFirmwareManifestResponse();
}
