/*
 * Declares one asynchronous operation that sends a CPU alert mail for a list of CPU statuses and a
 * server, returning a bool.
 */
using HealthMonitor.Shared.Dto.SystemInfo;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.Shared.Service
{
    /// <summary>
    /// 定義服務介面。
    /// </summary>
    public interface IStatusService
	{
		Task<bool> SendCPUAlertNotifyMail(List<CPUStatus> cpuUsages, VSSServer vSSServer);
	}
}
