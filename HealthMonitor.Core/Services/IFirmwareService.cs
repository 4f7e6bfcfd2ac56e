/*
 * Declares firmware operations: listing the available firmware entries, resolving a firmware's
 * link information, and downloading a given firmware.
 */
using HealthMonitor.Shared.Persistence.Http;
using HealthMonitor.Shared.Utils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;

namespace HealthMonitor.Core.Services;

public interface IFirmwareService
{
    public Task DownloadVortexFirmware(VortexFirmware vortexFirmware);
    public Task<VortexFirmware> GetVCLFrimwareLinkInfo(VortexFirmware vortexFirmware);
    public Task<List<VortexFirmware>> GetVortexFirmwares();
}
