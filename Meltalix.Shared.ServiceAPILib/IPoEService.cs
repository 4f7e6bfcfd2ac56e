/*
 * Declares the contract for working with PoE switches. It covers refreshing two kinds of sessions,
 * reading system info, IP address, port status and the device table, sending topology commands,
 * and matching VSS devices to switch table entries. It also pairs an asynchronous refresh event
 * with an invoke method.
 */
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using Meltalix.Shared.Data.Models;

namespace Meltalix.Shared.ServiceAPILib.Services;

public interface IPoEService
{
    Task<bool> RefreshL2Session(PoESwitch poESwitch);
    Task<bool> RefreshLiteSession(PoESwitch poESwitch);
    
    Task<bool> VaildPoETypeAndRefreshSession(PoESwitch poESwitch);
    
    Task<SysinfoResp> GetPoESystemInfo(PoESwitch poESwitch);
    Task<PoEIPAddressResp> GetPoEIPAddress(PoESwitch poESwitch);
    Task<PoEStatusResp> GetPoEPortStatus(PoESwitch poESwitch);
    Task<List<PoETableDevice>> GetPoEDevListTableResp(PoESwitch poESwitch);
    Task<bool> SendTopologyCmd(PoESwitch poESwitch, string macAddress, TopologyChangeCMD topologyChangeCMD);
    
    Task UpdatePoEDeviceTableDict(PoESwitch poESwitch, List<PoETableDevice> tableDevices);
    /// <summary>
    /// Both parts of the returned tuple are nullable, so callers must check each one for a missing
    /// switch or table entry.
    /// </summary>
    Task<(PoESwitch?, PoETableDevice?)> FindPoEByVSSDevice(VSSDevice device);
    Task<List<PoETableDevice>> GetPoETableDeviceBySwitch(PoESwitch poESwitch);

    event Func<Task>? AsyncRefreshRequested;
    Task InvokeRequestRefreshAsync();
}
