/*
 * Declares the asynchronous contract for reading CPU, memory, operating system, logical disk,
 * network, SMART and session status, with several readers offered as both a Local variant and a
 * plain variant. Refresh signalling for SMART and system data uses Func<Task> events, each paired
 * by name with an Invoke method. A CPU status history is written, refreshed and read through three
 * synchronous members, and notification status is added and removed by value.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.Shared.Dto;
using HealthMonitor.Shared.Dto.System;
using HealthMonitor.Shared.Dto.SystemInfo;


namespace HealthMonitor.Shared.Service
{
    /// <summary>
    /// 定義服務介面。
    /// </summary>
    public interface IPerformanceService
    {
		#region 取得單台、全部CPU狀態
		Task<CPUStatus> GetCPUStatus();
		Task<CPUStatus> GetLocalCPUStatus();
		#endregion
		#region 取得單台、全部系統狀態
		Task<OperatingSystemStatus> GetLocalOperatingSystemStatus();
		Task<MemoryStatus> GetLocalMemoryStatus();
		Task<OperatingSystemStatus> GetOperatingSystemStatus();
		Task<OperatingSystemStatus> GetOperatingSystemStatusByOverview();
		Task<MemoryStatus> GetMemoryStatus();
		Task<List<LogicalDiskStatus>> GetLogicalDiskStatuses();
		#endregion
		#region 取得單台、全部網路狀態
		Task<List<NetworkStatus>> GetLocalNetworkStatuses();
		Task<List<NetworkStatus>> GetNetworkStatuses();
		#endregion

		#region 取得單台、全部硬碟狀態
		/// <summary>
		/// 取硬碟SMART資訊
		/// </summary>
		Task<List<HDD>> GetHDDSMARTInfoLists();
		/// <summary>
		/// 取本台硬碟SMART資訊
		/// </summary>
		Task<List<HDD>> GetLocalHDDSMARTInfoLists();

		/// <summary>
		/// Func&lt;Task&gt; lets each subscriber return a Task that the raiser can await, unlike a
		/// void EventHandler.
		/// </summary>
		public event Func<Task> AsyncSMARTRefreshRequested;
		public Task InvokeSMARTRequestRefreshAsync();
		#endregion
		#region 取得單台、全部系統更新資訊
		public event Func<Task> AsyncSystemRefreshRequested;
		public Task InvokeSystemRequestRefreshAsync();
		#endregion
		#region 取本台作業系統 目前正在使用者列表
		Task<SessionStatus> GetSessionStatus();
		#endregion
		#region 排程
		/// <summary>
		/// 檢查是否有正在執行的刷新
		/// </summary>
		bool checkSystemRefreshTaskExist();
		/// <summary>
		/// 測試用 在models建立
		/// </summary>
		List<HDD> getTestSMARTDisk();
		#endregion
		#region CPU 歷史列表
		/// <summary>
		/// 把新的資料寫入CPU的歷史清單
		/// </summary>
		void insertCPUStatusHistory(CPUStatus cpuStatus, int maxMinute, int maxCPULoading);
		/// <summary>
		/// 刷新CPU歷史清單
		/// </summary>
		void refreshCPUStatusHistory();
		/// <summary>
		/// 得到資料
		/// </summary>
		List<CPUStatus> getLocalCPUStatusHistory();
		#endregion
		#region 過高負載自動通知
		/// <summary>
		/// Add and Remove both return a NotificationStatus, so callers get a status value back
		/// rather than void.
		/// </summary>
		NotificationStatus GetCPUNotificationStatus();
		NotificationStatus AddNotifyStatus(NotificationStatus status);
		NotificationStatus RemoveNotifyStatus(NotificationStatus status);
		#endregion
		
		Task<string> GetMachineUUID();
	}
}
