using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Service;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace HealthMonitor.LocalStorage.Repository
{
    /// <summary>
    /// Stores and reads system usage samples by info type and time range; all errors are logged and
    /// rethrown.
    /// </summary>
    public class SystemInfoHistoryRepository : ISystemInfoHistoryRepository
    {
        private readonly ILogger<SystemInfoHistoryRepository> _logger;
        private readonly ISqlSugarClient db;
        public SystemInfoHistoryRepository(ILogger<SystemInfoHistoryRepository> logger, ISqlSugarClient db)
        {
            _logger = logger;
            this.db = db;

        }
        public async Task< List<SystemInfoHistory>> GetSystemInfoHistoriesByTimeRange(SystemInfoType infoType, DateTime startTime, DateTime? endTime)
        {
            try
            {
                // Both bounds are inclusive; a null end time reads everything from startTime
                // onward.
                if (!endTime.HasValue)
                {
                    return await this.db.Queryable<SystemInfoHistory>()
                   .Where(x => x.SystemInfoType == infoType && x.CreatedAt >= startTime)
                   .ToListAsync();
                }
                else
                {
                    return await this.db.Queryable<SystemInfoHistory>()
                   .Where(x => x.SystemInfoType == infoType && x.CreatedAt >= startTime && x.CreatedAt <= endTime)
                   .ToListAsync();
                }
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
                throw;
            }

        }

        public async Task InsertSystemInfoHistories(List<SystemInfoHistory> systemInfoHistories)
        {
            try
            {
                // All rows are inserted in one call.
                await this.db.Insertable(systemInfoHistories).ExecuteCommandAsync();
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
                throw;
            }
        }



    }
}
