/*
 * Registers the health-monitor history storage in dependency injection, with two entry points that
 * differ only in where the SQLite file lives. Each one first builds a StorageContext for the
 * chosen file and creates the database if it is missing. It then registers a singleton SqlSugar
 * client that stamps creation and update times on entities, a scoped EF Core StorageContext,
 * scoped repositories and a singleton storage service. Both the SqlSugar client and the EF context
 * take their connection from the static StorageContext.ConnectionString, not from the path
 * computed here.
 */
using HealthMonitor.LocalStorage.Context;
using HealthMonitor.LocalStorage.Repository;
using HealthMonitor.LocalStorage.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using System;
using System.IO;
using Meltalix.Shared.Data;

namespace HealthMonitor.LocalStorage
{
    public static class LocalContext
    {
        /// <summary>
        /// The database work runs right away, while services are being registered and before the
        /// container is built. If Server:DBPath is missing, Path.Combine gets a null and throws
        /// ArgumentNullException.
        /// </summary>
        public static void AddLocalContextSetup(this IServiceCollection services, IConfiguration configuration)
        {
            // For example, DBPath "D:\Data" gives "D:\Data\Health Monitoring\HistoryStorage.db".
            // The context is disposed as soon as the schema check finishes.
            using (var context = new StorageContext(Path.Combine(configuration.GetSection("Server:DBPath").Value!, "Health Monitoring", "HistoryStorage.db")))
            {
                // EnsureCreated creates the database and its tables only if the database does not
                // exist. An existing file is left alone, so model changes are not applied to it.
                context.Database.EnsureCreated();
            }
            // The factory runs on the first resolution, and every consumer then shares that one
            // client. IsAutoCloseConnection makes SqlSugar close the connection after each
            // operation.
            services.AddSingleton<ISqlSugarClient>(s =>
            {
                var sqlSugarScope = new SqlSugarScope(
                new ConnectionConfig
                {
                    DbType = DbType.Sqlite,
                    ConnectionString = StorageContext.ConnectionString ?? "",
                    IsAutoCloseConnection = true
                },
                db =>
                {
                    // SqlSugar calls this hook once per column of an entity being written, so the
                    // switch on PropertyName picks the audit columns.
                    db.Aop.DataExecuting = (oldValue, entityInfo) =>
                    {
                        switch (entityInfo.OperationType)
                        {
                            // On an object insert, CreatedAt and UpdatedAt each get a separate
                            // read of local DateTime.Now. The two values can differ by a few
                            // ticks.
                            case DataFilterType.InsertByObject:
                                switch (entityInfo.PropertyName)
                                {
                                    case nameof(BaseEntity.CreatedAt):
                                        entityInfo.SetValue(DateTime.Now);
                                        break;
                                    case nameof(BaseEntity.CreatedBy):
                                        break;
                                    case nameof(BaseEntity.UpdatedAt):
                                        entityInfo.SetValue(DateTime.Now);
                                        break;
                                    case nameof(BaseEntity.UpdatedBy):
                                        break;
                                }
                                break;

                            // On an object update only UpdatedAt is overwritten, so CreatedAt
                            // keeps whatever value the entity carries. Other operation types pass
                            // through unchanged.
                            case DataFilterType.UpdateByObject:
                                switch (entityInfo.PropertyName)
                                {
                                    case nameof(BaseEntity.UpdatedAt):
                                        entityInfo.SetValue(DateTime.Now);
                                        break;
                                    case nameof(BaseEntity.UpdatedBy):
                                        break;
                                }
                                break;
                        }
                    };
                });

                return sqlSugarScope;
            });

            // The options lambda reads StorageContext.ConnectionString each time options are
            // built, which happens once per scope here.
            services.AddDbContext<StorageContext>(
                options => options.UseSqlite(StorageContext.ConnectionString),
                contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

            // Repositories are scoped, so each request or scope gets its own instances, matching
            // the scoped StorageContext.
            services.AddScoped<IDeviceHistoryRepository, DeviceHistoryRepository>();
            services.AddScoped<INVRHistoryRepository, NVRHistoryRepository>();
            services.AddScoped<IPoERepository, PoERepository>();
            services.AddScoped<ISystemInfoHistoryRepository, SystemInfoHistoryRepository>();
            services.AddScoped<ISettingRepository, SettingRepository>();
            services.AddScoped<IManagementRepository, ManagementRepository>();
            services.AddScoped<ISystemEventRepository, SystemEventRepository>();

            // A single StorageService instance lives for the whole application lifetime.
            services.AddSingleton<IStorageService, StorageService>();
        }

        /// <summary>
        /// Registers the same service types as AddLocalContextSetup, so a host should call only one
        /// of them. If both run, resolving a single service returns the last registration.
        /// </summary>
        public static void AddLocalDMContextSetup(this IServiceCollection services, IConfiguration configuration)
        {
            string baseStoragePath = configuration.GetSection("Server:DBPath").Value;
            // A null or empty setting falls back to "<app base>\Storage\HistoryStorage.db" with no
            // subfolder. "D:\Data" gives "D:\Data\DM Health Monitoring\HistoryStorage.db".
            if (string.IsNullOrEmpty(baseStoragePath))
            {
                baseStoragePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Storage");
            }
            else
            {
                baseStoragePath = Path.Combine(baseStoragePath, "DM Health Monitoring");
            }

            // Same eager create-if-missing step as in AddLocalContextSetup, aimed at the DM path.
            using (var context = new StorageContext(Path.Combine(baseStoragePath, "HistoryStorage.db")))
            {
                context.Database.EnsureCreated();
            }
            // Same singleton SqlSugar setup as above, with the same audit-time rules.
            services.AddSingleton<ISqlSugarClient>(s =>
            {
                var sqlSugarScope = new SqlSugarScope(
                new ConnectionConfig
                {
                    DbType = DbType.Sqlite,
                    ConnectionString = StorageContext.ConnectionString ?? "",
                    IsAutoCloseConnection = true
                },
                db =>
                {
                    db.Aop.DataExecuting = (oldValue, entityInfo) =>
                    {
                        switch (entityInfo.OperationType)
                        {
                            case DataFilterType.InsertByObject:
                                switch (entityInfo.PropertyName)
                                {
                                    case nameof(BaseEntity.CreatedAt):
                                        entityInfo.SetValue(DateTime.Now);
                                        break;
                                    case nameof(BaseEntity.CreatedBy):
                                        break;
                                    case nameof(BaseEntity.UpdatedAt):
                                        entityInfo.SetValue(DateTime.Now);
                                        break;
                                    case nameof(BaseEntity.UpdatedBy):
                                        break;
                                }
                                break;

                            case DataFilterType.UpdateByObject:
                                switch (entityInfo.PropertyName)
                                {
                                    case nameof(BaseEntity.UpdatedAt):
                                        entityInfo.SetValue(DateTime.Now);
                                        break;
                                    case nameof(BaseEntity.UpdatedBy):
                                        break;
                                }
                                break;
                        }
                    };
                });

                return sqlSugarScope;
            });

            services.AddDbContext<StorageContext>(
                options => options.UseSqlite(configuration.GetConnectionString(StorageContext.ConnectionString)),
                contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

            // Repository and service lifetimes match the non-DM registration exactly.
            services.AddScoped<IDeviceHistoryRepository, DeviceHistoryRepository>();
            services.AddScoped<INVRHistoryRepository, NVRHistoryRepository>();
            services.AddScoped<IPoERepository, PoERepository>();
            services.AddScoped<ISystemInfoHistoryRepository, SystemInfoHistoryRepository>();
            services.AddScoped<ISettingRepository, SettingRepository>();
            services.AddScoped<IManagementRepository, ManagementRepository>();
            services.AddScoped<ISystemEventRepository, SystemEventRepository>();

            services.AddSingleton<IStorageService, StorageService>();
        }
    }
}
