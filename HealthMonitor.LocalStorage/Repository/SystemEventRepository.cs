/*
 * Reads and stores system events through SqlSugar. Both readers filter by an inclusive
 * creation-time window with an optional upper bound, return newest first, and turn any failure
 * into a logged empty list. Both writers store first, then raise the storage service's
 * system-event notification for each stored event, logging and rethrowing failures.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Service;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace HealthMonitor.LocalStorage.Repository
{
    public class SystemEventRepository : ISystemEventRepository
    {
        private readonly ILogger<SystemEventRepository> _logger;
        private readonly ISqlSugarClient _db;
        private readonly IStorageService _storageService;

        public SystemEventRepository(ILogger<SystemEventRepository> logger, ISqlSugarClient db, IStorageService storageService)
        {
            _logger = logger;
            _db = db;
            _storageService = storageService;
        }
        /// <summary>
        /// Returns an empty list both when nothing matches and when the query fails, so callers
        /// cannot tell the two apart.
        /// </summary>
        public async Task<List<SystemEvent>> GetAllSystemEvents(DateTime startTime, DateTime? endTime)
        {
            try
            {
                _logger.LogDebug("GetAllSystemEvents is running for startTime: {StartTime}, endTime: {EndTime}", startTime, endTime);
                
                var query = _db.Queryable<SystemEvent>()
                    .Where(x => x.CreatedAt >= startTime);
                    
                // Without endTime the window is open-ended, e.g. a start of 08:00 returns every
                // event created at or after 08:00.
                if (endTime.HasValue)
                {
                    query = query.Where(x => x.CreatedAt <= endTime.Value);
                }
                
                var result = await query.OrderByDescending(x => x.CreatedAt).ToListAsync();
                
                _logger.LogInformation("GetAllSystemEvents completed, {Count} records found", result.Count);
                return result;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Failed to get all system events");
                return new List<SystemEvent>();
            }
        }
        /// <summary>
        /// Same as GetAllSystemEvents with an exact nodeUID match added; the failure log names the
        /// node.
        /// </summary>
        public async Task<List<SystemEvent>> GetSystemEvents(string nodeUID, DateTime startTime, DateTime? endTime)
        {
            try
            {
                _logger.LogDebug("GetSystemEvents is running for nodeUID: {NodeUID}, startTime: {StartTime}, endTime: {EndTime}", nodeUID, startTime, endTime);
                
                var query = _db.Queryable<SystemEvent>()
                    .Where(x => x.nodeUID == nodeUID && x.CreatedAt >= startTime);
                    
                if (endTime.HasValue)
                {
                    query = query.Where(x => x.CreatedAt <= endTime.Value);
                }
                
                var result = await query.OrderByDescending(x => x.CreatedAt).ToListAsync();
                
                _logger.LogInformation("GetSystemEvents completed, {Count} records found for nodeUID: {NodeUID}", result.Count, nodeUID);
                return result;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Failed to get system events for nodeUID: {NodeUID}", nodeUID);
                return new List<SystemEvent>();
            }
        }

        public async Task InsertSystemEvent(SystemEvent systemEvent)
        {
            try
            {
                _logger.LogDebug("InsertSystemEvent is running for nodeUID: {NodeUID}", systemEvent.nodeUID);
                // Writes the generated identity back into systemEvent, so the notification
                // handlers see its Id.
                await _db.Insertable(systemEvent).ExecuteCommandIdentityIntoEntityAsync();
                // Runs only after the insert; if it throws, the row stays stored and the exception
                // reaches the caller.
                await _storageService.InvokeOnNotifySystemEventCreated(systemEvent);
                _logger.LogInformation("SystemEvent inserted successfully for nodeUID: {NodeUID}", systemEvent.nodeUID);
            }
            catch (Exception exp)
            {
                // systemEvent?.nodeUID keeps the log call from failing when a null event reached
                // this handler.
                _logger.LogError(exp, "Failed to insert system event for nodeUID: {NodeUID}", systemEvent?.nodeUID);
                throw;
            }
        }
        
        public async Task InsertSystemEvents(List<SystemEvent> systemEvents)
        {
            try
            {
                // A null or empty list logs a warning and returns without touching the database or
                // raising any notification.
                if (systemEvents == null || !systemEvents.Any())
                {
                    _logger.LogWarning("InsertSystemEvents called with null or empty list");
                    return;
                }
                
                _logger.LogDebug("InsertSystemEvents is running for {Count} events", systemEvents.Count);
                // One batch insert fills in each event's identity before any notification is sent.
                await _db.Insertable(systemEvents).ExecuteCommandIdentityIntoEntityAsync();
                
                // Notify about all inserted events
                foreach (var systemEvent in systemEvents)
                {
                    // Notifications go out one at a time in list order; if one throws, the later
                    // events stay stored but are not announced, and the exception is rethrown.
                    await _storageService.InvokeOnNotifySystemEventCreated(systemEvent);
                }
                
                _logger.LogInformation("InsertSystemEvents completed, {Count} records inserted", systemEvents.Count);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Failed to insert system events batch of {Count} records", systemEvents?.Count ?? 0);
                throw;
            }
        }
    }
}
