/*
 * Declares the asynchronous NVR operations a service offers for two device kinds, VSSDevice and
 * DMDevice, with most queries overloaded for both; only the version check is synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;

namespace Meltalix.Shared.ServiceAPILib.Services
{
    public interface INVRService
    {
        Task<NvrHealthStatusResp> GetNVRHealth(VSSDevice device);
        Task<NvrHealthStatusResp> GetNVRHealth(DMDevice device);
        /// <summary>
        /// Takes the result of a GetNVRHealth call, so that call must come first.
        /// </summary>
        Task<NVRRespStats> GetNVRRespStats(NvrHealthStatusResp nvrHealthStatusResp);
        Task<List<ChannelStatus>> GetChannelStatuses(VSSDevice device);
        Task<List<ChannelStatus>> GetChannelStatuses(DMDevice device);
        Task<CyberSecurity> GetCyberSecurity(VSSDevice device);
        Task<CyberSecurity> GetCyberSecurity(DMDevice device);
        Task<NVRSystemKey> GetNVRSystemKey(VSSDevice device);
        Task<NVRSystemKey> GetNVRSystemKey(DMDevice device);
        /// <summary>
        /// Unlike the DMDevice overload, the caller passes the credentials for the VSSDevice.
        /// </summary>
        Task<NVRLoginResponse> GetNVRSID(VSSDevice device, string userName, string password);
        Task<NVRLoginResponse> GetNVRSID(DMDevice device);
        Task FindMyNVR(VSSDevice device, string userName, string password);
        Task FindMyNVR(DMDevice device);
        bool hasNVRHealth(string version);
        /// <summary>
        /// Has no DMDevice overload.
        /// </summary>
        Task<string> GetNVRMac(VSSDevice device);
    }
}
