/*
 * Runs as a Quartz job that asks the management repository for database maintenance with
 * DBBackupDays, then deletes dated log subfolders older than LogBackupDays under LogPath joined
 * with ApplicationName. A failure on one folder is logged and the sweep goes on to the next
 * folder, while any other failure ends the run and is logged.
 */
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.Server.Configuration;
using Microsoft.AspNetCore.Hosting;
using Quartz;
using System;
using System.IO;
using System.Threading.Tasks;
namespace HealthMonitor.Server.Job
{
    public class DataCleanerJob : IJob
    {
        private readonly ILogger<DataCleanerJob> _logger;
        private readonly IServiceProvider _provider;
        private readonly IConfigManager _configManager;
        public DataCleanerJob(ILogger<DataCleanerJob> logger
            , IServiceProvider provider
            , IConfigManager configManager
            )
        {
            _logger = logger;
            _provider = provider;
            _configManager = configManager;
        }
        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogInformation("DataCleanerJob is running");
            // The repository is resolved per run from this scope and disposed when the using block
            // ends.
            using (var scope = _provider.CreateScope())
            {
                try
                {

                    var repository = scope.ServiceProvider.GetRequiredService<IManagementRepository>();
                    var logBackupDays = _configManager.LogBackupDays;
                    var dbBackupDays = _configManager.DBBackupDays;

                    // This call is awaited before the folder sweep, so if it throws, the outer
                    // catch logs the exception and no log folders are removed in this run.
                    await repository.PerformDatabaseMaintenance(dbBackupDays);

                    var path = Path.Combine(_configManager.LogPath, _configManager.ApplicationName);
                    if (Directory.Exists(path))
                    {
                        var dirList = Directory.GetDirectories(path);
                        foreach (var dirName in dirList)
                        {
                            try
                            {
                                string folder = Path.GetFileName(dirName);
                                // Folders whose names don't parse as dates, such as "archive", are
                                // left alone. A yyyy-MM-dd name parses as midnight of that day.
                                if (DateTime.TryParse(folder, out DateTime date) == true)
                                {
                                    // The cutoff keeps the current time of day. With LogBackupDays
                                    // 7, the folder named for the day seven days back (midnight)
                                    // falls before it and is deleted. With 0, even today's folder
                                    // is deleted.
                                    DateTime backDate = DateTime.Now.AddDays(-logBackupDays);
                                    if (date < backDate)
                                    {
                                        Directory.Delete(dirName, recursive: true);
                                        _logger.LogInformation("DataCleanerJob Delete dirName: " + dirName);
                                    }
                                }
                            }
                            catch (System.Exception exD)
                            {
                                _logger.LogError(exD, "DataCleanerJob Delete Exception :" + exD.Message);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.LogError(ex, "DataCleanerJob DoWork Exception :" + ex.Message);
                }
            }
        }

    }
}
