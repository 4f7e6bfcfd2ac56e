/*
 * Reads and writes NVRInfoHistory rows through an injected SqlSugar client, keyed by a device's
 * nodeUID and filtered on CreatedAt. Queries cover a start time alone, a start with an optional
 * end, the whole history of a device, the newest N rows, and the distinct set of nodeUIDs that
 * have any history. One method inserts a single row. Each method logs any exception and rethrows
 * it, so callers must handle failures themselves.
 */
using HealthMonitor.LocalStorage.Models;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Data;

namespace HealthMonitor.LocalStorage.Repository
{
    public class NVRHistoryRepository : INVRHistoryRepository
    {
        private readonly ILogger<NVRHistoryRepository> _logger;
        private readonly ISqlSugarClient db;

        public NVRHistoryRepository(ILogger<NVRHistoryRepository> logger, ISqlSugarClient db)
        {
            _logger = logger;
            this.db = db;
        }
        /// <summary>
        /// Only a lower bound: returns every device's rows created at or after startTime, with no
        /// upper limit.
        /// </summary>
        public async Task<List<NVRInfoHistory>> GetAllNVRHistoriesByTimeRange(DateTime startTime)
        {
            try
            {
                return await db.Queryable<NVRInfoHistory>().Where(x => x.CreatedAt >= startTime).ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Same as the single-device range query without an end, but takes the nodeUID as a plain
        /// string instead of a VSSDevice.
        /// </summary>
        public async Task<List<NVRInfoHistory>> GetCurrentNVRHistories(string deviceID, DateTime startTime)
        {
            try
            {
                return await db.Queryable<NVRInfoHistory>().Where(x => x.nodeUID == deviceID && x.CreatedAt >= startTime).ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task<List<NVRInfoHistory>> GetNVRHistories(VSSDevice device)
        {
            try
            {
                // No time filter and no ordering, so the device's full history comes back in
                // whatever order the store returns it.
                return await db.Queryable<NVRInfoHistory>().Where(x => x.nodeUID == device.nodeUID).ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }
        
        /// <summary>
        /// Both bounds are inclusive; a null endTime drops the upper bound, so rows up to the
        /// present are included.
        /// </summary>
        public async Task<List<NVRInfoHistory>> GetNVRHistoriesByTimeRange(VSSDevice device, DateTime startTime, DateTime? endTime)
        {
            try
            {
                if (endTime == null)
                {
                    return await db.Queryable<NVRInfoHistory>().Where(x => x.nodeUID == device.nodeUID && x.CreatedAt >= startTime).ToListAsync();
                }
                else
                {
                    return await db.Queryable<NVRInfoHistory>().Where(x => x.nodeUID == device.nodeUID && x.CreatedAt >= startTime && x.CreatedAt <= endTime).ToListAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }
        
        public async Task<List<string>> GetNVRHistoriesDeviceUIDList()
        {
            try
            {
                // One entry per nodeUID present in the table, so a device whose rows have all been
                // purged drops out of the list.
                return await db.Queryable<NVRInfoHistory>().Select(x => x.nodeUID).Distinct().ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }


        public async Task InsertNVRHistories(NVRInfoHistory infoHistory)
        {
            try
            {
                // Inserts the row as given; nothing is filled in here, so nodeUID and CreatedAt,
                // which every query filters on, come from the caller.
                await db.Insertable(infoHistory).ExecuteCommandAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task<List<NVRInfoHistory>> TakeNVRHistories(VSSDevice device, int count)
        {
            try
            {
                // Newest first: with count 5 it returns the five latest rows for the device, or
                // fewer if the device has less history.
                return await db.Queryable<NVRInfoHistory>().Where(x => x.nodeUID == device.nodeUID).OrderByDescending(x => x.CreatedAt).Take(count).ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }
    }
}
