using System.Linq;
using HealthMonitor.Shared.Service;
using HealthMonitor.Shared.Persistence.Models;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System;
using HealthMonitor.Shared.Persistence;

namespace HealthMonitor.Shared.Service
{
    /// <summary>
    /// The implementation of <see cref="IUIService"/> that broadcasts asynchronous refresh requests to all registered handlers.
    /// </summary>
    public class UIService : IUIService
    {
        #region Async version

        /// <summary>
        /// Notifies subscribers when the report should be refreshed and asynchronous handlers should execute.
        /// </summary>
        public event Func<Task> AsyncReportRefreshRequested;

        /// <summary>
        /// Calls every subscribed handler at once and completes only when all of them have
        /// finished; with no subscribers it returns at once without doing anything.
        /// </summary>
        public async Task InvokeReportRefreshAsync()
        {
            if (AsyncReportRefreshRequested != null)
            {
                // GetInvocationList is needed because invoking a multicast Func<Task> directly
                // would return only the last handler's task, so the earlier handlers would go
                // unawaited.
                await Task.WhenAll(AsyncReportRefreshRequested
                    .GetInvocationList()
                    .OfType<Func<Task>>() // Cast to Func<Task>
                    .Select(handler =>
                        handler()));
            }
        }

        /// <summary>
        /// Notifies subscribers that the user interface should refresh asynchronously.
        /// </summary>
        public event Func<Task> AsyncUIRefreshRequested;

        /// <summary>
        /// Same fan-out as the report refresh: all handlers start together, and WhenAll surfaces a
        /// failure after every task has settled.
        /// </summary>
        public async Task InvokeUIRefreshAsync()
        {
            if (AsyncUIRefreshRequested != null)
            {
                await Task.WhenAll(AsyncUIRefreshRequested
                    .GetInvocationList()
                    .OfType<Func<Task>>() // Cast to Func<Task>
                    .Select(handler =>
                        handler()));
            }
        }
        /// <summary>
        /// Occurs when an asynchronous UI component refresh is requested and forwards the request to any registered listeners.
        /// </summary>
        public event Func<Task> AsyncUIComponentRefreshRequested;

        /// <summary>
        /// Per-component refresh; handlers run concurrently, so they must not depend on one
        /// another's order.
        /// </summary>
        public async Task InvokeUIComponentRefreshAsync()
        {
            if (AsyncUIComponentRefreshRequested != null)
            {
                await Task.WhenAll(AsyncUIComponentRefreshRequested
                    .GetInvocationList()
                    .OfType<Func<Task>>() // Cast to Func<Task>
                    .Select(handler =>
                        handler()));
            }
        }
        #endregion
    }
}
