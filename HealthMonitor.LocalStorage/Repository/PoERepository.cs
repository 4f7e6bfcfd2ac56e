/*
 * Stores PoE switch records and their PoEInfoHistory rows through an injected SqlSugar client.
 * Switch credentials are kept only in the Ticket column. Before an insert or update, Username and
 * Password are joined as "user:password" and encrypted with CryptUtil, keyed by the switch's Mac.
 * On read, the Ticket is decrypted and the part after the first colon is put back into Password.
 * History queries are keyed by PoESwitchId and filtered or ordered by CreatedAt. Most methods log
 * and rethrow errors, while ClearPoEDeviceAndHistory reports failure through its return value
 * instead.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Util;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meltalix.Shared.Data.Models;

namespace HealthMonitor.LocalStorage.Repository
{
    public class PoERepository : IPoERepository
    {
        private readonly ILogger<PoERepository> _logger;
        private readonly ISqlSugarClient db;

        public PoERepository(ILogger<PoERepository> logger, ISqlSugarClient db)
        {
            _logger = logger;
            this.db = db;
        }


        /// <summary>
        /// Deletes the history first when asked, then the switch row, as two separate statements;
        /// if the second fails, the history is already gone and false is returned. With withHistory
        /// false, the history rows remain and still carry the removed Id.
        /// </summary>
        public async Task<bool> ClearPoEDeviceAndHistory(PoESwitch poESwitch, bool withHistory)
        {
            bool success = false;
            try
            {
                if (withHistory)
                {
                    await db.Deleteable<PoEInfoHistory>().Where(x => x.PoESwitchId == poESwitch.Id).ExecuteCommandAsync();
                }
                await db.Deleteable<PoESwitch>().Where(x => x.Id == poESwitch.Id).ExecuteCommandAsync();
                success = true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
            }
            return success;
        }

        public async Task<List<PoESwitch>> GetAllPoESwitchDevice()
        {
            try
            {
                var poESwitches = await db.Queryable<PoESwitch>().ToListAsync();
                foreach (var poESwitch in poESwitches)
                {
                    // Splitting with a limit of 2 cuts only at the first colon, so a password
                    // containing colons survives intact: a decrypted "admin:a:b" yields "a:b".
                    poESwitch.Password = CryptUtil.DecryptPassword(poESwitch.Ticket, poESwitch.Mac).Split(':', 2)[1];
                }
                return poESwitches;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task<List<PoEInfoHistory>> GetPoEHistories(PoESwitch device)
        {
            try
            {
                return await db.Queryable<PoEInfoHistory>().Where(x => x.PoESwitchId == device.Id).ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Same inclusive range rule as the NVR history query: both ends are included, and a null
        /// endTime leaves the range open above.
        /// </summary>
        public async Task<List<PoEInfoHistory>> GetPoEHistoriesByTimeRange(PoESwitch device, DateTime startTime, DateTime? endTime)
        {
            try
            {
                if (endTime == null)
                {
                    return await db.Queryable<PoEInfoHistory>().Where(x => x.PoESwitchId == device.Id && x.CreatedAt >= startTime).ToListAsync();
                }
                else
                {
                    return await db.Queryable<PoEInfoHistory>().Where(x => x.PoESwitchId == device.Id && x.CreatedAt >= startTime && x.CreatedAt <= endTime).ToListAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task InsertPoEHistories(PoEInfoHistory infoHistory)
        {
            try
            {
                // Logs each insert at information level with the switch Id and the row's
                // timestamp.
                _logger.LogInformation("InsertPoEHistories " + infoHistory.PoESwitchId + " " + infoHistory.CreatedAt);
                await db.Insertable(infoHistory).ExecuteCommandAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task InsertPoESwitch(PoESwitch poESwitch)
        {
            try
            {
                // The Ticket is rebuilt from the current Username and Password before writing, so
                // the object must carry the plaintext password when passed in.
                poESwitch.Ticket = CryptUtil.EncryptPassword(poESwitch.Username + ":"  + poESwitch.Password, poESwitch.Mac);
                var newId = await db.Insertable(poESwitch).ExecuteReturnIdentityAsync();
                // Writes the identity assigned by the database back onto the passed object, so the
                // caller sees the new Id.
                poESwitch.Id = newId;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task<PoESwitch> QueryPoESwitch(int Id)
        {
            try
            {
                var poESwitch = await db.Queryable<PoESwitch>().Where(x => x.Id == Id).FirstAsync();
                // Same decryption as in the list query: Password is restored from the Ticket using
                // the stored Mac.
                poESwitch.Password = CryptUtil.DecryptPassword(poESwitch.Ticket, poESwitch.Mac).Split(':', 2)[1];
                return poESwitch;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task<PoEInfoHistory> TakeLastorDefaultHistory(PoESwitch device)
        {
            try
            {
                // Newest row for the switch, found by ordering on CreatedAt descending and taking
                // one.
                PoEInfoHistory poEInfoHistory = await db.Queryable<PoEInfoHistory>().Where(x => x.PoESwitchId == device.Id).OrderByDescending(x => x.CreatedAt).Take(1).FirstAsync();
                // If the query yields null, a placeholder row marked offline and stamped with the
                // current time is built for this switch; the placeholder is returned but not
                // saved.
                if (poEInfoHistory == null)
                {
                    poEInfoHistory = new PoEInfoHistory();
                    poEInfoHistory.isOnline = false;
                    poEInfoHistory.CreatedAt = DateTime.Now;
                    poEInfoHistory.PoESwitchId = device.Id;
                }
                return poEInfoHistory;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task<List<PoEInfoHistory>> TakePoEHistories(PoESwitch device, int count)
        {
            try
            {
                // Newest first: with count 10 it returns up to ten of the latest rows for the
                // switch.
                return await db.Queryable<PoEInfoHistory>().Where(x => x.PoESwitchId == device.Id).OrderByDescending(x => x.CreatedAt).Take(count).ToListAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        public async Task UpdatePoESwitch(PoESwitch poESwitch)
        {
            try
            {
                // Re-encrypts on every update using the Mac as it currently stands on the object,
                // so the Ticket always matches the key that reads will use.
                poESwitch.Ticket = CryptUtil.EncryptPassword(poESwitch.Username + ":"  + poESwitch.Password, poESwitch.Mac);
                await db.Updateable(poESwitch).ExecuteCommandAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// A name is valid when no switch uses it, or when the only switch using it is this one.
        /// For example, a switch with Id 7 keeping its own name passes, a name held by Id 3 fails,
        /// and any name shared by two or more rows fails.
        /// </summary>
        public async Task<bool> VaildPoESwitchName(PoESwitch poESwitch)
        {
            try
            {
                var queryResult = await db.Queryable<PoESwitch>().Where(x => x.Name == poESwitch.Name).ToListAsync();
                if (queryResult.Count == 0)
                {
                    return true;
                }
                else
                {
                    if (queryResult.Count == 1 && queryResult[0].Id == poESwitch.Id)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
        }
    }
}
