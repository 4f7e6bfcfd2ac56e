/*
 * Reads and writes notification settings, notification history and status thresholds through
 * SqlSugar. The notification setting is kept as a single row: each update method checks whether
 * any row exists, then either edits the first row or inserts a new one. GetNotifySetting returns
 * an unsaved default when the table is empty. History queries never look earlier than the start of
 * the current local day, and new notification records are announced through the storage service
 * after they are stored.
 */
using HealthMonitor.LocalStorage.Models;
using HealthMonitor.LocalStorage.Service;
using Microsoft.Extensions.Logging;
using SqlSugar;

namespace HealthMonitor.LocalStorage.Repository
{

    public class SettingRepository : ISettingRepository
    {
        private readonly ILogger<SettingRepository> _logger;
        private readonly ISqlSugarClient db;
        private readonly IStorageService _storageService;

        public SettingRepository(ILogger<SettingRepository> logger, ISqlSugarClient db, IStorageService storageService)
        {
            _logger = logger;
            _storageService = storageService;

            this.db = db;
        }
        /// <summary>
        /// Builds the S.M.A.R.T. event key from its three parts, e.g. group "G1", letter "C" and
        /// disk "Disk0" give "G1_C_Disk0", then delegates to GetNotifyHistories.
        /// </summary>
        public async Task<List<NotifyHistory>> GetVSSHDDNotifyHistories(string recordingGroup, string recordingLetter, string hddName,DateTime startTime)
        {
            string EventKey = $"{recordingGroup}_{recordingLetter}_{hddName}";

            return await this.GetNotifyHistories(EventType.SMART, EventKey, startTime);

        }

        /// <summary>
        /// This is the only method in this class that rethrows after logging; the others swallow
        /// the error or return null or defaults.
        /// </summary>
        public async Task<List<NotifyHistory>> GetNotifyHistories(EventType eventType, string EventKey, DateTime startTime)
        {
            try
            {
                DateTime searchTime = startTime;
                // Clamps the lower bound to today's local midnight: a start of yesterday 15:00
                // becomes today 00:00, while today 09:30 is kept, so at most the current day is
                // returned.
                if (startTime < DateTime.Now.Date)
                {
                    searchTime = DateTime.Now.Date;
                }


                // EventKey must match exactly, and CreatedAt is compared inclusively against the
                // clamped time.
                return await this.db.Queryable<NotifyHistory>().Where(x => x.EventType == eventType && x.EventKey == EventKey && x.CreatedAt >= searchTime).ToListAsync();
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the first row when any exists. Otherwise it returns an in-memory default with
        /// empty addresses and all four switches off, which is not saved. It returns null only when
        /// a query throws.
        /// </summary>
        public async Task<NotifySetting?> GetNotifySetting()
        {
            try
            {
                bool isExists = this.db.Queryable<NotifySetting>().Any();
                if (isExists)
                {
                    NotifySetting setting = await this.db.Queryable<NotifySetting>().FirstAsync();
                    return setting;
                }
                else
                {
                    NotifySetting setting = new NotifySetting()
                    {
                        CCRecipient = "",
                        Recipient = "",
                        Sender = "",
                        CPUStatus = false,
                        SMARTStatus = false,
                        ConnectStatus = false,
                        LoginStatus = false
                    };
                    return setting;
                }

            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
            }
            return null;
        }

        /// <summary>
        /// The created event is raised only after the insert completes. Any exception from either
        /// step is logged and not passed to the caller, so a handler failure leaves the row stored.
        /// </summary>
        public async Task InsertNotifyHistory(NotifyHistory notifyHistory)
        {
            try
            {
                await this.db.Insertable(notifyHistory).ExecuteCommandAsync();
                await _storageService.InvokeOnNotifyHistoryCreated(notifyHistory);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
            }
        }

        /// <summary>
        /// Copies only the four alert switches onto the existing first row, leaving addresses and
        /// other fields as stored; with no row, inserts one with empty addresses and these
        /// switches.
        /// </summary>
        public async Task updateAlertSetting(AlertSetting alertSetting)
        {
            try
            {
                bool isExists = this.db.Queryable<NotifySetting>().Any();
                if (isExists)
                {
                    NotifySetting setting = await this.db.Queryable<NotifySetting>().FirstAsync();
                    setting.CPUStatus = alertSetting.CPUStatus;
                    setting.SMARTStatus = alertSetting.SMARTStatus;
                    setting.ConnectStatus = alertSetting.ConnectStatus;
                    setting.LoginStatus = alertSetting.LoginStatus;
                    await this.db.Updateable(setting).ExecuteCommandAsync();
                }
                else
                {
                    NotifySetting setting = new NotifySetting()
                    {
                        CCRecipient = "",
                        Recipient = "",
                        Sender = "",

                        CPUStatus = alertSetting.CPUStatus,
                        SMARTStatus = alertSetting.SMARTStatus,
                        ConnectStatus = alertSetting.ConnectStatus,
                        LoginStatus = alertSetting.LoginStatus
                    };
                    await this.db.Insertable(setting).ExecuteCommandAsync();
                }

            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
            }
        }
        /// <summary>
        /// Writes the whole object. When a row exists, Updateable matches it by the Id carried in
        /// notifySetting, so the caller must pass the Id of the stored row, e.g. one read through
        /// GetNotifySetting.
        /// </summary>
        public async Task UpdateNotifySetting(NotifySetting notifySetting)
        {
            try
            {
                bool isExists = this.db.Queryable<NotifySetting>().Any();
                if (isExists)
                {
                    await this.db.Updateable(notifySetting).ExecuteCommandAsync();
                }
                else
                {
                    await this.db.Insertable(notifySetting).ExecuteCommandAsync();
                }

            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
            }
        }

        /// <summary>
        /// Works like updateAlertSetting but for the three address fields; with no row, it inserts
        /// one with these addresses and all four switches off.
        /// </summary>
        public async Task updateSMTPSetting(SMTPSetting smtpSetting)
        {
            try
            {
                bool isExists = this.db.Queryable<NotifySetting>().Any();
                if (isExists)
                {
                    NotifySetting setting = await this.db.Queryable<NotifySetting>().FirstAsync();
                    setting.Sender = smtpSetting.Sender;
                    setting.Recipient = smtpSetting.Recipient;
                    setting.CCRecipient = smtpSetting.CCRecipient;
                    await this.db.Updateable(setting).ExecuteCommandAsync();
                }
                else
                {
                    NotifySetting setting = new NotifySetting()
                    {
                        CCRecipient = smtpSetting.CCRecipient,
                        Recipient = smtpSetting.Recipient,
                        Sender = smtpSetting.Sender,

                        CPUStatus = false,
                        SMARTStatus = false,
                        ConnectStatus = false,
                        LoginStatus = false
                    };
                    await this.db.Insertable(setting).ExecuteCommandAsync();
                }


            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
            }
        }

        /// <summary>
        /// Never returns null: an empty table (FirstAsync yields null) and a query error both fall
        /// back to the defaults, which are not saved here.
        /// </summary>
        public async Task<StatusConfiguration?> GetStatusConfiguration()
        {
            try
            {
                return await this.db.Queryable<StatusConfiguration>().FirstAsync() ?? GetDefaultStatusConfiguration();
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
                return GetDefaultStatusConfiguration();
            }
        }

        /// <summary>
        /// Builds an unsaved configuration whose Id stays 0; UpdateNetworkSessionDefaultMin relies
        /// on that 0 to insert rather than update.
        /// </summary>
        private StatusConfiguration GetDefaultStatusConfiguration()
        {
            StatusConfiguration statusConfiguration = new StatusConfiguration()
            {
                CPUAlertThreshold = 90,
                CPUDownThreshold = 80,
                MemoryAlertThreshold = 90,
                MemoryDownThreshold = 80,
                NetWorkUsageAlertThreshold = 90,
                NetWorkUsageDownThreshold = 80,
                NetworkSessionDefaultMin = 1000,
                NetworkSessionCameraDefaultThreshold = 3,
                NetworkSessionServerDefaultThreshold = 1,
                MinimalStatusMinutes = 5,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = null
            };

            return statusConfiguration;
        }

        /// <summary>
        /// Uses the same today-midnight clamp as GetNotifyHistories, but over every event type and
        /// key; returns null rather than throwing when the query fails.
        /// </summary>
        public async Task<List<NotifyHistory>?> GetAllNotifyHistories(DateTime startTime)
        {
            try
            {
                DateTime searchTime = startTime;
                if (startTime < DateTime.Now.Date)
                {
                    searchTime = DateTime.Now.Date;
                }

                return await this.db.Queryable<NotifyHistory>().Where(x => x.CreatedAt >= searchTime).ToListAsync();
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
            }
            return null;
        }
        /// <summary>
        /// With no stored configuration row, the defaults are stored with the new value.
        /// </summary>
        public async Task<StatusConfiguration?> UpdateNetworkSessionDefaultMin(int networkSessionDefaultMin)
        {
            try
            {
                StatusConfiguration statusConfiguration = await this.db.Queryable<StatusConfiguration>().FirstAsync() ?? GetDefaultStatusConfiguration();
                statusConfiguration.NetworkSessionDefaultMin = networkSessionDefaultMin;
                // Id 0 means the object came from the defaults, so it is inserted; a stored row
                // has its identity and is updated in place. The saved object is returned, or null
                // on failure.
                if (statusConfiguration.Id == 0)
                    await this.db.Insertable(statusConfiguration).ExecuteCommandAsync();
                else
                    await this.db.Updateable(statusConfiguration).ExecuteCommandAsync();
                return statusConfiguration;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, exp.Message);
                return null;
            }
        }
    }

}
