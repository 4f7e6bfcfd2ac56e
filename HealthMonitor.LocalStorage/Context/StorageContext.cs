/*
 * Entity Framework context over the SQLite history file, used to create the schema of the tables
 * SqlSugar works with. Either constructor supplies the connection: the path constructor builds it
 * and publishes it in the static ConnectionString, while the options constructor takes it from the
 * options. OnModelCreating finds every DbSet property by reflection and applies each property's
 * SugarColumn settings, so the EF model matches the SqlSugar mapping.
 */
using System.Reflection;
using HealthMonitor.LocalStorage.Models;
using Meltalix.Shared.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using SqlSugar;

namespace HealthMonitor.LocalStorage.Context
{
    /// <summary>
    /// The SQLite file of the history. Its model is the tables the repositories read and write
    /// through SqlSugar, mapped as SqlSugar maps them, so EnsureCreated makes their schema.
    /// </summary>
    public class StorageContext : DbContext
    {
        /// <summary>
        /// Set by the last context created, for the registrations that follow it.
        /// </summary>
        public static string ConnectionString { get; private set; }

        private readonly string _connectionString;

        public StorageContext(string dbFilePath)
        {
            // Creates the folder holding the file, doing nothing if it already exists, so SQLite
            // can create the file on first open.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbFilePath))!);
            // Example: "data/hm.db" gives "Data Source=data/hm.db", both here and in the static
            // property.
            _connectionString = ConnectionString = $"Data Source={dbFilePath}";
        }

        /// <summary>
        /// The registration LocalContext adds, with the connection string set above.
        /// </summary>
        public StorageContext(DbContextOptions<StorageContext> options) : base(options)
        {
        }

        public DbSet<DeviceHistory> DeviceHistory { get; set; }
        public DbSet<NVRInfoHistory> NVRInfoHistory { get; set; }
        public DbSet<PoEInfoHistory> PoEInfoHistory { get; set; }
        public DbSet<PoESwitch> PoESwitch { get; set; }
        public DbSet<NotifyHistory> NotifyHistory { get; set; }
        public DbSet<NotifySetting> NotifySetting { get; set; }
        public DbSet<StatusConfiguration> StatusConfiguration { get; set; }
        public DbSet<SystemEvent> SystemEvent { get; set; }
        public DbSet<SystemInfoHistory> SystemInfoHistory { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // With options from the registration this is skipped, and _connectionString, which
            // that constructor leaves unset, is not used.
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseSqlite(_connectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Entity types come from the DbSet properties, so a table added as a new DbSet
            // property is mapped with no other change.
            foreach (var entityType in GetType().GetProperties().Select(x => x.PropertyType).Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(DbSet<>)).Select(x => x.GetGenericArguments()[0]))
            {
                var entity = modelBuilder.Entity(entityType);
                foreach (var property in entityType.GetProperties())
                {
                    var column = property.GetCustomAttribute<SugarColumnAttribute>();
                    // Properties without SugarColumn, or with neither flag set, keep EF's default
                    // mapping.
                    if (column?.IsIgnore == true)
                    {
                        entity.Ignore(property.Name);
                    }
                    else if (column?.IsJson == true)
                    {
                        // The converter type is closed over the property type at run time, hence
                        // Activator rather than a generic call; the value is stored as Newtonsoft
                        // JSON text.
                        entity.Property(property.Name).HasConversion((ValueConverter)Activator.CreateInstance(
                            typeof(JsonTextConverter<>).MakeGenericType(property.PropertyType))!);
                    }
                }
            }
        }

        private class JsonTextConverter<T>() : ValueConverter<T, string>(
            v => JsonConvert.SerializeObject(v), v => JsonConvert.DeserializeObject<T>(v));
    }
}
