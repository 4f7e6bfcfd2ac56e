/*
 * Reads and writes DeviceHistory status snapshots through a SqlSugar client. Read methods filter
 * rows by nodeUID and, for range queries, by CreatedAt. Both snapshot builders flatten their input
 * into a list of rows and then pass that list to InsertDeviceHistories. insertDMListStatusHistroy
 * writes a device manager summary row plus one row per managed device, while mergeHMDeviceTreeResp
 * walks a device tree through the recursive getAllDeviceHistories. Every public method except
 * insertDMListStatusHistroy logs and then rethrows errors; that one logs the error and still
 * returns whatever rows it built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SqlSugar;
using Meltalix.Shared.Data.Data;
using Meltalix.Shared.Data.Dto;
using HealthMonitor.LocalStorage.Models;

namespace HealthMonitor.LocalStorage.Repository
{
	public class DeviceHistoryRepository: IDeviceHistoryRepository
	{
		private readonly ILogger<DeviceHistoryRepository> _logger;
		private readonly ISqlSugarClient db;

        #region CTOR
        public DeviceHistoryRepository(ILogger<DeviceHistoryRepository> logger, ISqlSugarClient db)
		{
			_logger = logger;
			this.db = db;
		}
		#endregion

		public async Task<List<DeviceHistory>> GetDeviceHistories(VSSDevice device)
		{
			try
			{
				return await db.Queryable<DeviceHistory>().Where(x => x.nodeUID == device.nodeUID).ToListAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}

		public async Task<List<DeviceHistory>> GetDeviceHistoriesByTimeRange(VSSDevice device, DateTime startTime, DateTime? endTime)
		{
			try
			{
				_logger.LogInformation($"GetDeviceHistoriesByTimeRange nodeUID {device.nodeUID} | IP {device.ip} | Name {device.name}");
				// A null endTime means no upper bound, so every row from startTime onward is
				// returned. Both bounds are inclusive: a start of 10:00 and an end of 11:00
				// include rows stamped exactly 11:00.
				if(endTime == null)
				{
					return await db.Queryable<DeviceHistory>().Where(x => x.nodeUID == device.nodeUID && x.CreatedAt >= startTime).ToListAsync();
				}
				return await db.Queryable<DeviceHistory>().Where(x => x.nodeUID == device.nodeUID && x.CreatedAt >= startTime && x.CreatedAt <= endTime).ToListAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Same query as the VSSDevice overload, but keyed directly by a nodeUID string.
		/// </summary>
		public async Task<List<DeviceHistory>> GetDeviceHistoriesByTimeRange(string id, DateTime startTime, DateTime? endTime)
		{
			try
			{
				_logger.LogInformation($"GetDeviceHistoriesByTimeRange nodeUID {id} ");
				if(endTime == null)
				{
					return await db.Queryable<DeviceHistory>().Where(x => x.nodeUID == id && x.CreatedAt >= startTime).ToListAsync();
				}
				return await db.Queryable<DeviceHistory>().Where(x => x.nodeUID == id && x.CreatedAt >= startTime && x.CreatedAt <= endTime).ToListAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}

		public async Task<List<DeviceHistory>> GetDevicesHistoriesByTimeRange(List<VSSDevice> devices, DateTime startTime, DateTime? endTime)
		{
			try
			{
				// The collected UIDs are matched with Contains, so one query covers every device
				// in the list.
				var deviceUIDs = devices.Select(x => x.nodeUID).ToList();
				if(endTime == null)
				{
					return await db.Queryable<DeviceHistory>().Where(x => deviceUIDs.Contains(x.nodeUID) && x.CreatedAt >= startTime).ToListAsync();
				}
				return await db.Queryable<DeviceHistory>().Where(x => deviceUIDs.Contains(x.nodeUID) && x.CreatedAt >= startTime && x.CreatedAt <= endTime).ToListAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}

		public  async Task<List<VSSDevice>> GetDeviceUIDAndNameList()
		{
            try
            {
				// Rows with a null modelName are dropped. Grouping and selection run in memory
				// after the query. For each nodeUID, the entry whose name sorts last is kept, so
				// names "Cam A" and "Cam B" yield "Cam B". isLinuxNVR is true when the model
				// starts with "nd" in any letter case.
				var result = (await db.Queryable<DeviceHistory>().Distinct().Where(x => x.modelName != null)
					.Select(x => new VSSDevice
					{
						nodeUID = x.nodeUID,
						name = x.name,
						model = x.modelName,
						isLinuxNVR = x.modelName.ToLower().StartsWith("nd")?true: false,
						version = x.version
					})
					.ToListAsync())
					.GroupBy(x => x.nodeUID)
					.Select(x => x.OrderByDescending(y => y.name).First())
					.ToList();
				foreach(var device in result)
				{
					// rootUID is the second-to-last slash-separated segment. "r1/cam7" gives "r1",
					// and "a/b/c" gives "b". A nodeUID with no slash gets an empty rootUID.
					if (device.nodeUID.Contains("/"))
					{
						var arr = device.nodeUID.Split("/");
						var rootUID = arr[arr.Length - 2];
						device.rootUID = rootUID;
					}
					else
					{
						device.rootUID = "";
					}
				}
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

		/// <summary>
		/// The whole list is written in a single insert command, so one call stores a complete
		/// snapshot.
		/// </summary>
		public async Task InsertDeviceHistories(List<DeviceHistory> deviceHistories)
		{
			try
			{
				
				await db.Insertable(deviceHistories).ExecuteCommandAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}
		/// <summary>
		/// There are three outcomes. A null dMConfig stores one disconnected placeholder row. A
		/// config with a device list stores a connected summary row plus one row per device. A
		/// config with a null device list stores nothing and returns an empty list. Because errors
		/// are not rethrown, the returned list may hold rows that were never stored.
		/// </summary>
		public async Task<List<DeviceHistory>> insertDMListStatusHistroy(DMConfig? dMConfig, List<DMDevice>? dMDevices, int port) {
			List<DeviceHistory>? deviceHistories = new List<DeviceHistory>();
			try
			{
				if(dMConfig == null)
				{
					DeviceHistory dmHistory = new DeviceHistory
					{
						nodeUID = "",
						name = "",
						connected = false,
						ip = "",
						port = port,
						version = "",
						modelName = "",
						serverType = "DEVICEMANAGER",
						deviceType = "DEVICEMANAGER",
					};
					dmHistory.DeviceStats = new DeviceExtendInfo
					{
						serverCount = 0,
						deviceCount = 0,
						connectedServerCount = 0,
						connectedDeviceCount = 0,
						disconnectedServerCount = 0,
						disconnectedDeviceCount = 0,
					};
					// The manager counts itself as one server. In this branch that leaves
					// serverCount at 1 and disconnectedServerCount at 1.
					dmHistory.DeviceStats.serverCount += 1;
					if (dmHistory.connected)
					{
						dmHistory.DeviceStats.connectedServerCount += 1;
					}
					else
					{
						dmHistory.DeviceStats.disconnectedServerCount += 1;
					}
					deviceHistories.Add(dmHistory);
				}
				else if(dMConfig != null && dMDevices != null)
                {
					DeviceHistory dmHistory = new DeviceHistory
					{
						nodeUID = "",
						name = dMConfig.server_name,
						connected = true,
						ip = "",
						port = port,
						version = dMConfig.server_version,
						modelName = dMConfig.server_name,
						serverType = "DEVICEMANAGER",
						deviceType = "DEVICEMANAGER",
					};
					// Devices are counted by whether their deviceType appears in ServerList or
					// CameraList; types in neither list are not counted. For example, 2 servers (1
					// connected) and 3 cameras give serverCount 2, which becomes 3 after the
					// manager adds itself below, and connectedServerCount goes from 1 to 2.
					dmHistory.DeviceStats = new DeviceExtendInfo
					{
						serverCount = dMDevices.Where(x => DeviceTypeDefine.ServerList.Any(y => y == x.deviceType)).Count(),
						deviceCount = dMDevices.Where(x => DeviceTypeDefine.CameraList.Any(y => y == x.deviceType)).Count(),
						connectedServerCount = dMDevices.Where(x => (DeviceTypeDefine.ServerList.Any(y => y == x.deviceType)) && x.connected).Count(),
						connectedDeviceCount = dMDevices.Where(x => (DeviceTypeDefine.CameraList.Any(y => y == x.deviceType)) && x.connected).Count(),
						disconnectedServerCount = dMDevices.Where(x => (DeviceTypeDefine.ServerList.Any(y => y == x.deviceType)) && !x.connected).Count(),
						disconnectedDeviceCount = dMDevices.Where(x => (DeviceTypeDefine.CameraList.Any(y => y == x.deviceType)) && !x.connected).Count(),
					};
					dmHistory.DeviceStats.serverCount += 1;
					if (dmHistory.connected)
					{
						dmHistory.DeviceStats.connectedServerCount += 1;
					}
					else
					{
						dmHistory.DeviceStats.disconnectedServerCount += 1;
					}
					deviceHistories.Add(dmHistory);
					foreach (var device in dMDevices)
					{
						// Each managed device gets its own row. A null hostname is stored as an
						// empty name, and the MAC is upper-cased so stored MACs compare
						// consistently.
						DeviceHistory history = new DeviceHistory
						{
							nodeUID = device.id,
							name = device.device_info.d_hostname == null ? "" : device.device_info.d_hostname,
							connected = device.connected,
							ip = device.device_info.d_ip,
							port = device.device_info.d_http,
							version = device.device_info.d_fw,
							modelName = device.device_info.d_model,
							serverType = "DEVICEMANAGER",
							deviceType = device.deviceType,
							mac = device.device_info.d_mac == null ? "" : device.device_info.d_mac.ToUpper(),

						};
						// For device rows, the stats object carries only extendInfo, which holds
						// the whole device serialized as a JObject.
						history.DeviceStats = new DeviceExtendInfo();
						history.DeviceStats.extendInfo = device.ToJObject();
						deviceHistories.Add(history);
					}
				}

				if(deviceHistories.Any())
                {
					await InsertDeviceHistories(deviceHistories);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
			}
			return deviceHistories;
		}

		/// <summary>
		/// The root row is always stored with isRecording "false" and serverType "VSS". Children
		/// are flattened without a parent argument, so top-level children also get serverType
		/// "VSS".
		/// </summary>
		public async Task<List<DeviceHistory>> mergeHMDeviceTreeResp(HMdeviceTreeResp treeResp, List<RecordingMode> recordingModes)
		{
			try
			{
				List<DeviceHistory> deviceHistories = new List<DeviceHistory>();
				{
					DeviceHistory rootDeviceHistory = new DeviceHistory();
					{
						rootDeviceHistory.nodeUID = treeResp.nodeUID;
						rootDeviceHistory.name = treeResp.name;
						rootDeviceHistory.connected = treeResp.connected;
						rootDeviceHistory.ip = treeResp.ip;
						rootDeviceHistory.port = treeResp.port;
						rootDeviceHistory.version = treeResp.version;
						rootDeviceHistory.isRecording = "false";
						rootDeviceHistory.modelName = treeResp.model;
						rootDeviceHistory.DeviceStats = treeResp.DeviceStats;
						rootDeviceHistory.serverType = "VSS";
						// Recording modes matching its nodeUID are attached to the root snapshot.
						if(recordingModes.Any(x => x.nodeId == treeResp.nodeUID))
                        {
							rootDeviceHistory.RecordingModes = recordingModes.Where(x => x.nodeId == treeResp.nodeUID).ToList();
						}
						deviceHistories.Add(rootDeviceHistory);
					}
				}

				// With no children, only the root row is inserted.
				if(treeResp.children != null)
				{
					foreach(var child in treeResp.children)
					{
						deviceHistories.AddRange(getAllDeviceHistories(child, recordingModes));
					}
				}

				await InsertDeviceHistories(deviceHistories);
				return deviceHistories;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Returns at most count rows, newest first by CreatedAt.
		/// </summary>
		public async Task<List<DeviceHistory>> TakeDeviceHistories(VSSDevice device, int count)
		{
			try
			{
				return await db.Queryable<DeviceHistory>().Where(x => x.nodeUID == device.nodeUID).OrderByDescending(x => x.CreatedAt).Take(count).ToListAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}
		/// <summary>
		/// Same as the VSSDevice overload, keyed by a nodeUID string.
		/// </summary>
		public async Task<List<DeviceHistory>> TakeDeviceHistories(string id, int count)
		{
			try
			{
				return await db.Queryable<DeviceHistory>().Where(x => x.nodeUID == id).OrderByDescending(x => x.CreatedAt).Take(count).ToListAsync();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Builds rows depth-first, each node before its descendants. A node's serverType comes
		/// from its immediate parent, not the tree root. For example, children of a node with
		/// isLinuxNVR true get "LINUX_NVR", and grandchildren depend on that child's own flag.
		/// </summary>
		private List<DeviceHistory> getAllDeviceHistories(VSSDevice device, List<RecordingMode> recordingModes, VSSDevice? rootDevice = null)
		{
			List<DeviceHistory> deviceHistories = new List<DeviceHistory>();
			var serverType = "VSS";
			if (rootDevice != null)
			{
				// A parent with no isLinuxNVR value counts as a VSS server.
				serverType = rootDevice.isLinuxNVR == true ? "LINUX_NVR" : "VSS";
			}
			// This upper-cases the MAC on the input device itself, so callers see the changed
			// value as well as the stored row.
			if(!string.IsNullOrEmpty(device.mac))
			{
				device.mac = device.mac.ToUpper();
			}
			// Falls back to firmwareVersion when version is null. CreatedAt is stamped with the
			// local time at the moment the row is built.
			DeviceHistory deviceHistory = new DeviceHistory
			{
				nodeUID = device.nodeUID,
				name = device.name,
				connected = device.connected,
				ip = device.ip,
				port = device.port,
				version = device.version == null? device.firmwareVersion : device.version,
				isRecording = device.isRecording,
				RecordingModes = recordingModes.Where(x => x.nodeId == device.nodeUID).ToList(),
				CreatedAt = DateTime.Now,
				modelName = device.model,
				serverType = serverType,
				mac = device.mac,
				isLinuxNVR = device.isLinuxNVR
			};
			// DeviceStats is copied only when the source has it; otherwise the row keeps the
			// DeviceHistory default.
			if(device.DeviceStats != null)
            {
				deviceHistory.DeviceStats = device.DeviceStats;
			}
			deviceHistories.Add(deviceHistory);
			if (device.children != null)
			{
				foreach (var child in device.children)
				{
					deviceHistories.AddRange(getAllDeviceHistories(child, recordingModes, device));
				}
			}
			return deviceHistories;
		}
	}
}
