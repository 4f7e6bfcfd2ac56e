 /*
  * Declares the device-history contract: it inserts batches, builds histories from a device tree
  * response or a DM device list, and reads history for one or several devices by count or time
  * range.
  */
 using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HealthMonitor.LocalStorage.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SQLitePCL;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.LocalStorage.Repository
{
		public interface IDeviceHistoryRepository
		{
				Task InsertDeviceHistories(List<Models.DeviceHistory> deviceHistories);
				/// <summary>
				/// Both builders take their source data plus extra inputs, such as recording modes
				/// or a port, and return a List of DeviceHistory.
				/// </summary>
				Task<List<Models.DeviceHistory>> mergeHMDeviceTreeResp(HMdeviceTreeResp treeResp, List<RecordingMode> recordingModes);
				Task<List<Models.DeviceHistory>> insertDMListStatusHistroy(DMConfig dMConfig, List<DMDevice> dMDevices, int port);
				Task<List<Models.DeviceHistory>> GetDeviceHistories(VSSDevice device);
				Task<List<Models.DeviceHistory>> TakeDeviceHistories(VSSDevice device, int count);
				/// <summary>
				/// Overloads accept either a VSSDevice or a plain string id, so callers without a
				/// device object can still query.
				/// </summary>
				Task<List<Models.DeviceHistory>> TakeDeviceHistories(string id, int count);
				Task<List<Models.DeviceHistory>> GetDeviceHistoriesByTimeRange(VSSDevice device, DateTime startTime, DateTime? endTime = null);
				Task<List<Models.DeviceHistory>> GetDeviceHistoriesByTimeRange(string id, DateTime startTime, DateTime? endTime = null);
				Task<List<Models.DeviceHistory>> GetDevicesHistoriesByTimeRange(List<VSSDevice> devices, DateTime startTime, DateTime? endTime = null);
				Task<List<VSSDevice>> GetDeviceUIDAndNameList();
		}
}
