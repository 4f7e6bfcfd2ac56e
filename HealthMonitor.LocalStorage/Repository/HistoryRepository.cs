 /*
  * Declares the asynchronous storage contracts for NVR, PoE and system-info histories,
  * notification settings and history, system events, and database cleanup. Each interface lists
  * only Task-returning operations, so callers await every call and the implementing classes decide
  * how queries run. Time-range queries take a start time, and several also take an optional end
  * time.
  */
 using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;
using HealthMonitor.LocalStorage.Models;
using Meltalix.Shared.Data.Models;
using Microsoft.Extensions.DependencyInjection;
using SQLitePCL;
using System.ComponentModel.DataAnnotations;
using Microsoft.VisualBasic;
using System.ComponentModel.DataAnnotations.Schema;
using Meltalix.Shared.Data.Data;
using DateTime = System.DateTime;
using Task = System.Threading.Tasks.Task;

namespace HealthMonitor.LocalStorage.Repository
{
		/// <summary>
		/// Reads NVR history for one device in three ways: all of it, a slice limited by count, or
		/// a time window.
		/// </summary>
		public interface INVRHistoryRepository
		{
				Task InsertNVRHistories(NVRInfoHistory infoHistory);
				Task<List<NVRInfoHistory>> GetNVRHistories(VSSDevice device);
				Task<List<NVRInfoHistory>> TakeNVRHistories(VSSDevice device, int count);
				/// <summary>
				/// endTime defaults to null, so callers may pass only a start time.
				/// </summary>
				Task<List<NVRInfoHistory>> GetNVRHistoriesByTimeRange(VSSDevice device, DateTime startTime, DateTime? endTime = null);
				Task<List<string>> GetNVRHistoriesDeviceUIDList();
				/// <summary>
				/// Reads the histories of one device from the given start time on.
				/// </summary>
				Task<List<NVRInfoHistory>> GetCurrentNVRHistories(string deviceID, DateTime startTime);
				/// <summary>
				/// Unlike the per-device queries, this one takes no device and no end time.
				/// </summary>
				Task<List<NVRInfoHistory>> GetAllNVRHistoriesByTimeRange(DateTime startTime);
		}

		public interface ISettingRepository
		{
				Task<NotifySetting> GetNotifySetting();
				Task UpdateNotifySetting(NotifySetting notifySetting);
				/// <summary>
				/// Unlike UpdateNotifySetting, these two take only the SMTP part or the alert part
				/// of the settings.
				/// </summary>
				Task updateSMTPSetting(SMTPSetting smtpSetting);
				Task updateAlertSetting(AlertSetting alertSetting);
				Task InsertNotifyHistory(NotifyHistory notifyHistory);
				Task<List<NotifyHistory>> GetNotifyHistories(EventType eventType, string EventKey, DateTime startTime);
				Task<List<NotifyHistory>> GetAllNotifyHistories(DateTime startTime);
				/// <summary>
				/// Filters notification history by recording group, recording letter and disk name,
				/// each passed as a string.
				/// </summary>
				Task<List<NotifyHistory>> GetVSSHDDNotifyHistories(string recordingGroup, string recordingLetter, string hddName, DateTime startTime);
				Task<StatusConfiguration> GetStatusConfiguration();
				/// <summary>
				/// Takes the new default as an int and returns a StatusConfiguration.
				/// </summary>
				Task<StatusConfiguration> UpdateNetworkSessionDefaultMin(int networkSessionDefaultMin);
				
		}

		public interface IPoERepository
		{
				Task<List<PoESwitch>> GetAllPoESwitchDevice();
				Task InsertPoESwitch(PoESwitch poESwitch);
				Task UpdatePoESwitch(PoESwitch poESwitch);
				Task<PoESwitch> QueryPoESwitch(int Id);
				Task<Boolean> VaildPoESwitchName(PoESwitch poESwitch);
				Task InsertPoEHistories(PoEInfoHistory infoHistory);
				
				Task<List<PoEInfoHistory>> GetPoEHistories(PoESwitch device);
				Task<List<PoEInfoHistory>> TakePoEHistories(PoESwitch device, int count);
				Task<List<PoEInfoHistory>> GetPoEHistoriesByTimeRange(PoESwitch device, DateTime startTime, DateTime? endTime = null);
				Task<PoEInfoHistory> TakeLastorDefaultHistory(PoESwitch device);
				/// <summary>
				/// withHistory chooses whether the switch's history is cleared along with the
				/// device, and the Boolean reports the outcome.
				/// </summary>
				Task<Boolean> ClearPoEDeviceAndHistory(PoESwitch poESwitch, Boolean withHistory);

		}

		public interface ISystemInfoHistoryRepository
		{
				/// <summary>
				/// Takes a list, so several records can be inserted in one call.
				/// </summary>
				Task InsertSystemInfoHistories(List<SystemInfoHistory> systemInfoHistories);

				/// <summary>
				/// Here endTime has no default, so callers must pass it, even when it is null.
				/// </summary>
				Task<List<SystemInfoHistory>> GetSystemInfoHistoriesByTimeRange(SystemInfoType infoType, DateTime startTime, DateTime? endTime);

		}

		public interface ISystemEventRepository
		{
				Task InsertSystemEvent(SystemEvent systemEvent);
				Task InsertSystemEvents(List<SystemEvent> systemEvents);
				Task<List<SystemEvent>> GetSystemEvents(string nodeUID, DateTime startTime, DateTime? endTime);
				Task<List<SystemEvent>> GetAllSystemEvents(DateTime startTime, DateTime? endTime = null);
		}

		public interface IManagementRepository
		{
				/// <summary>
				/// Each Delete method takes the same int threshold and returns an int, and
				/// PerformDatabaseMaintenance takes that threshold once and returns a Boolean.
				/// </summary>
				Task<int> DeleteDeviceHistoryBeforeDay(int expirationThreshold);
				Task<int> DeleteSystemInfoHistoryBeforeDay(int expirationThreshold);
				Task<int> DeleteNVRInfoHistoryBeforeDay(int expirationThreshold);
				Task<int> DeletePoEInfoHistoryBeforeDay(int expirationThreshold);
				Task<int> DeleteNotifyHistoryBeforeDay(int expirationThreshold);
				Task<int> DeleteSystemEventBeforeDay(int expirationThreshold);
				
				Task<Boolean> PerformDatabaseMaintenance(int expirationThreshold);

				Task<long> GetDatabaseSize();
		}

}
