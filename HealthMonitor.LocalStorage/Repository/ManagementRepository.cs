using HealthMonitor.LocalStorage.Models;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace HealthMonitor.LocalStorage.Repository
{
    public class ManagementRepository: IManagementRepository
    {
        private readonly ILogger<ManagementRepository> _logger;
        /// <summary>
        /// Shared SqlSugar client for every query here; raw SQL statements go through its Ado
        /// property.
        /// </summary>
        private readonly ISqlSugarClient _db;

        public ManagementRepository(ILogger<ManagementRepository> logger, ISqlSugarClient db)
        {
            _logger = logger;
            _db = db;
        }

        /// <summary>
        /// The cutoff is local time: with expirationThreshold 30 and now at 10:00, rows created
        /// before 10:00 thirty days earlier are removed, and a row at exactly that moment stays
        /// because the test is strictly less-than. A threshold of 0 removes everything created
        /// before this moment.
        /// </summary>
        public async Task<int> DeleteDeviceHistoryBeforeDay(int expirationThreshold)
        {
            try
            {
                _logger.LogDebug("DeleteDeviceHistoryBeforeDay is running");
                var endTime = DateTime.Now.AddDays(-expirationThreshold);
                // Deletes in one statement and returns the affected-row count; when nothing
                // matches, the count is 0.
                var removeCount = await _db.Deleteable<DeviceHistory>().Where(x => x.CreatedAt < endTime).ExecuteCommandAsync();
                _logger.LogInformation($"DeleteDeviceHistoryBeforeDay is done, {removeCount} records deleted");
                return removeCount;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failed purge and a purge that matched
                // nothing both return 0 to the caller.
                _logger.LogError(e, e.Message);
                return 0;
            }
        }

        public async Task<int> DeleteNotifyHistoryBeforeDay(int expirationThreshold)
        {
            try
            {
                _logger.LogDebug("DeleteNotifyHistoryBeforeDay is running");
                // Same cutoff rule and error handling as the device-history purge, applied to
                // NotifyHistory rows.
                var endTime = DateTime.Now.AddDays(-expirationThreshold);
                var removeCount = await _db.Deleteable<NotifyHistory>().Where(x => x.CreatedAt < endTime).ExecuteCommandAsync();
                _logger.LogInformation($"DeleteNotifyHistoryBeforeDay is done, {removeCount} records deleted");
                return removeCount;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return 0;
            }
        }
        public async Task<int> DeleteNVRInfoHistoryBeforeDay(int expirationThreshold)
        {
            try
            {
                _logger.LogDebug("DeleteNVRInfoHistoryBeforeDay is running");
                var endTime = DateTime.Now.AddDays(-expirationThreshold);
                // Same pattern, applied to the NVRInfoHistory table.
                var removeCount = await _db.Deleteable<NVRInfoHistory>().Where(x => x.CreatedAt < endTime).ExecuteCommandAsync();
                _logger.LogInformation($"DeleteNVRInfoHistoryBeforeDay is done, {removeCount} records deleted");
                return removeCount;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return 0;
            }
        }

        public async Task<int> DeletePoEInfoHistoryBeforeDay(int expirationThreshold)
        {
            try
            {
                _logger.LogDebug("DeletePoEInfoHistoryBeforeDay is running");
                var endTime = DateTime.Now.AddDays(-expirationThreshold);
                // Same pattern, applied to the PoEInfoHistory table.
                var removeCount = await _db.Deleteable<PoEInfoHistory>().Where(x => x.CreatedAt < endTime).ExecuteCommandAsync();
                _logger.LogInformation($"DeletePoEInfoHistoryBeforeDay is done, {removeCount} records deleted");
                return removeCount;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return 0;
            }
        }

        public async Task<int> DeleteSystemInfoHistoryBeforeDay(int expirationThreshold)
        {
            try
            {
                _logger.LogDebug("DeleteSystemInfoHistoryBeforeDay is running");
                var endTime = DateTime.Now.AddDays(-expirationThreshold);
                // Same pattern, applied to the SystemInfoHistory table.
                var removeCount = await _db.Deleteable<SystemInfoHistory>().Where(x => x.CreatedAt < endTime).ExecuteCommandAsync();
                _logger.LogInformation($"DeleteSystemInfoHistoryBeforeDay is done, {removeCount} records deleted");
                return removeCount;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Performs VACUUM operation to reclaim database space and defragment
        /// </summary>
        private async Task VacuumDatabase()
        {
            try
            {
                _logger.LogDebug("Starting database vacuum operation");
                // VACUUM rebuilds the database file so pages freed by the deletes are given back;
                // a failure only logs a warning and never reaches the caller.
                await _db.Ado.ExecuteCommandAsync("VACUUM");
                _logger.LogInformation("Database vacuum operation completed successfully");
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to vacuum database: {Message}", e.Message);
            }
        }
        
        /// <summary>
        /// Performs complete database maintenance including cleanup, vacuum and reindex operations
        /// </summary>
        /// <param name="expirationThreshold">Number of days to keep data</param>
        /// <returns>True if maintenance completed successfully</returns>
        public async Task<bool> PerformDatabaseMaintenance(int expirationThreshold)
        {
            // Each step catches its own errors, so a failed delete counts as zero removed, and a
            // failed vacuum or reindex still ends in a result of true.
            try
            {
                _logger.LogInformation("Starting database maintenance operation");
                // Running total across the six purges that decides whether optimization runs. For
                // example, 120 device rows plus 0 everywhere else gives 120, so vacuum and reindex
                // run; if every purge returns 0, both are skipped.
                int totalRemoved = 0;
                
                // Clean up history records
                int removed = await DeleteDeviceHistoryBeforeDay(expirationThreshold);
                totalRemoved += removed;
                
                removed = await DeleteNotifyHistoryBeforeDay(expirationThreshold);
                totalRemoved += removed;
                
                removed = await DeleteNVRInfoHistoryBeforeDay(expirationThreshold);
                totalRemoved += removed;
                
                removed = await DeletePoEInfoHistoryBeforeDay(expirationThreshold);
                totalRemoved += removed;
                
                removed = await DeleteSystemInfoHistoryBeforeDay(expirationThreshold);
                totalRemoved += removed;
                
                // System events are purged with the same threshold as the history tables.
                removed = await DeleteSystemEventBeforeDay(expirationThreshold);
                totalRemoved += removed;
                
                // Only run heavyweight operations if records were actually removed
                if (totalRemoved > 0)
                {
                    // Vacuum runs before reindex, and both are skipped when nothing was deleted.
                    _logger.LogInformation($"Total {totalRemoved} records deleted, performing database optimization");
                    
                    // Perform database vacuum to reclaim space and defragment
                    await VacuumDatabase();
                    
                    // Perform database reindexing for better performance
                    await ReindexDatabase();
                }
                
                // Get database size after maintenance
                await GetDatabaseSize();
                
                // This line is logged whether or not optimization ran.
                _logger.LogInformation("Database maintenance operation completed");
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Database maintenance operation failed: {Message}", e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Performs REINDEX operation to rebuild indexes for better performance
        /// </summary>
        private async Task ReindexDatabase()
        {
            try
            {
                _logger.LogDebug("Starting database reindex operation");
                // REINDEX with no argument rebuilds every index in the database.
                await _db.Ado.ExecuteCommandAsync("REINDEX");
                _logger.LogInformation("Database reindex operation completed successfully");
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to reindex database: {Message}", e.Message);
            }
        }
        
        /// <summary>
        /// Gets the current database size
        /// </summary>
        /// <returns>Database size in bytes</returns>
        public async Task<long> GetDatabaseSize()
        {
            try
            {
                // This query works for SQLite, you might need to adjust for other databases
                var result = await _db.Ado.GetScalarAsync("PRAGMA page_count");
                var pageSizeResult = await _db.Ado.GetScalarAsync("PRAGMA page_size");
                // Both scalars are converted through strings; if either is null or not a whole
                // number, the method returns 0 without logging anything.
                if (long.TryParse(result?.ToString(), out var pageCount) && 
                    long.TryParse(pageSizeResult?.ToString(), out var pageSize))
                {
                    var size = pageCount * pageSize;
                    _logger.LogInformation($"Database size: {size} bytes");
                    return size;
                }
                return 0;
            }
            catch (Exception e)
            {
                // As with vacuum and reindex, a failure here produces a warning and a result of 0
                // rather than an exception.
                _logger.LogWarning(e, "Failed to get database size: {Message}", e.Message);
                return 0;
            }
        }

        // Method to delete system events before a given day
        public async Task<int> DeleteSystemEventBeforeDay(int expirationThreshold)
        {
            try
            {
                _logger.LogDebug("DeleteSystemEventBeforeDay is running");
                var endTime = DateTime.Now.AddDays(-expirationThreshold); // Calculate the threshold for deletion
                
                // Execute the deletion operation and get the count of removed records
                var removeCount = await _db.Deleteable<SystemEvent>().Where(x => x.CreatedAt < endTime).ExecuteCommandAsync();
                
                _logger.LogInformation($"DeleteSystemEventBeforeDay is done, {removeCount} records deleted");
                return removeCount; // Return the number of deleted records
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message); // Log errors if operation fails
                return 0; // Return 0 if an error occurs
            }
        }
    }
}
