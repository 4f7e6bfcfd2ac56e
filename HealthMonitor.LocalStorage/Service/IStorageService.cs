 /*
  * Exposes two asynchronous events, one for notification histories and one for system events, each
  * paired with a method that raises it.
  */
 using HealthMonitor.LocalStorage.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.VisualBasic;
using Microsoft.EntityFrameworkCore;
using HealthMonitor.LocalStorage.Repository;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using CsvHelper;

namespace HealthMonitor.LocalStorage.Service
{
		public interface IStorageService
		{
				/// <summary>
				/// Handlers are Func delegates that return Task, so the Invoke methods return a
				/// Task that callers can await.
				/// </summary>
				public event Func<NotifyHistory, Task> AsyncNotifyHistoryCreated;
				Task InvokeOnNotifyHistoryCreated(NotifyHistory notifyHistory);
				public event Func<SystemEvent, Task> AsyncNotifySystemEventCreated;
				Task InvokeOnNotifySystemEventCreated(SystemEvent systemEvent);
				
		}
}
