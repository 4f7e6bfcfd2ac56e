/*
 * Acts as an in-process notification hub. Callers publish a new NotifyHistory or SystemEvent
 * through the Invoke methods, which start every handler subscribed to the matching event and wait
 * for all of them.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Repository;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace HealthMonitor.LocalStorage.Service
{
    public class StorageService : IStorageService
    {
        private readonly ILogger<StorageService> _logger;

        public StorageService(ILogger<StorageService> logger)
        {
            _logger = logger;
        }

        public event Func<NotifyHistory, Task> AsyncNotifyHistoryCreated;
        public event Func<SystemEvent, Task> AsyncNotifySystemEventCreated;

        public async Task InvokeOnNotifyHistoryCreated(NotifyHistory notifyHistory)
        {
            // With no subscribers the event field is null, so the method returns a completed task
            // without doing anything.
            if (AsyncNotifyHistoryCreated != null)
            {
                // GetInvocationList splits the multicast delegate so that each handler's Task is
                // collected, because invoking the delegate directly would return only the last
                // handler's Task. The handlers run concurrently, and the await faults if any one
                // of them fails.
                await Task.WhenAll(AsyncNotifyHistoryCreated.GetInvocationList().OfType<Func<NotifyHistory, Task>>().Select(handler => handler(notifyHistory)));
            }
        }

        public async Task InvokeOnNotifySystemEventCreated(SystemEvent systemEvent)
        {
            if (AsyncNotifySystemEventCreated != null)
            {
                // Same pattern as above, applied to system events.
                await Task.WhenAll(AsyncNotifySystemEventCreated.GetInvocationList().OfType<Func<SystemEvent, Task>>().Select(handler => handler(systemEvent)));
            }
        }
    }
}
