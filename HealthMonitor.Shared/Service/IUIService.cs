/*
 * Declares three awaitable refresh signals, for reports, the UI and UI components, each a
 * Func<Task> event paired with an Invoke...Async method.
 */
namespace HealthMonitor.Shared.Service
{
    /// <summary>
    /// 定義服務介面。
    /// </summary>
    public interface IUIService
    {

		public event Func<Task> AsyncReportRefreshRequested;
		public Task InvokeReportRefreshAsync();
        public event Func<Task> AsyncUIRefreshRequested;
        public Task InvokeUIRefreshAsync();
        public event Func<Task> AsyncUIComponentRefreshRequested;
        public Task InvokeUIComponentRefreshAsync();
    }
}
