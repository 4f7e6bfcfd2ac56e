/*
 * Reads and stores system info history rows through SqlSugar, filtered by info type and creation
 * time. Reads also rebuild each row's hddContent from its JSON Content, and writes insert a whole
 * list in one batch. Failures are logged and rethrown.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Service;
using Microsoft.Extensions.Logging;
using SqlSugar;
using Newtonsoft.Json;

namespace HealthMonitor.LocalStorage.Repository
{
    public class SystemInfoHistoryRepository : ISystemInfoHistoryRepository
    {
        private readonly ILogger<SystemInfoHistoryRepository> _logger;
        private readonly ISqlSugarClient db;
        public SystemInfoHistoryRepository(ILogger<SystemInfoHistoryRepository> logger, ISqlSugarClient db)
        {
            _logger = logger;
            this.db = db;

        }
        /// <summary>
        /// startTime and endTime are both inclusive; with no endTime, every row of that type from
        /// startTime onward is returned.
        /// </summary>
        public async Task< List<SystemInfoHistory>> GetSystemInfoHistoriesByTimeRange(SystemInfoType infoType, DateTime startTime, DateTime? endTime)
        {
            try
            {
                List<SystemInfoHistory> histories;
                if (!endTime.HasValue)
                {
                    histories = await this.db.Queryable<SystemInfoHistory>()
                   .Where(x => x.SystemInfoType == infoType && x.CreatedAt >= startTime)
                   .ToListAsync();
                }
                else
                {
                    histories = await this.db.Queryable<SystemInfoHistory>()
                   .Where(x => x.SystemInfoType == infoType && x.CreatedAt >= startTime && x.CreatedAt <= endTime)
                   .ToListAsync();
                }
                // The disk of a S.M.A.R.T. row is read back from its stored Content, with only the
                // attributes that were stored.
                var replace = JsonSerializer.Create(new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                // Rows with null Content get a null hddContent; the conversion runs in memory
                // after the query, once per row.
                histories.ForEach(x => x.hddContent = x.Content?.ToObject<HDD>(replace));
                return histories;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
                throw;
            }

        }

        /// <summary>
        /// Inserts the whole list as one batch and raises no notification, unlike
        /// SystemEventRepository.
        /// </summary>
        public async Task InsertSystemInfoHistories(List<SystemInfoHistory> systemInfoHistories)
        {
            try
            {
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
