// Stand-in for the SqlSugar ORM package (not served here): maps one entity the way SqlSugar
// does: table named by [Table] or the class (EF's own rule), IsIgnore columns left out, IsJson columns as JSON
// text, enums as integers.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;

namespace SqlSugar;

internal class SugarContext(string connectionString, Type entityType) : DbContext
{
    private readonly Type _entityType = entityType;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite(connectionString ?? "Data Source=:memory:")
            .ReplaceService<IModelCacheKeyFactory, EntityCacheKeyFactory>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        if (_entityType == null)
        {
            return;
        }
        var entity = modelBuilder.Entity(_entityType);
        foreach (var property in _entityType.GetProperties())
        {
            var column = property.GetCustomAttribute<SugarColumnAttribute>();
            if (column?.IsIgnore == true)
            {
                entity.Ignore(property.Name);
            }
            else if (column?.IsJson == true)
            {
                entity.Property(property.Name).HasConversion((ValueConverter)Activator.CreateInstance(
                    typeof(JsonConverter<>).MakeGenericType(property.PropertyType))!);
            }
            else if (column?.IsPrimaryKey == true)
            {
                entity.HasKey(property.Name);
            }
        }
    }

    private class JsonConverter<TValue>() : ValueConverter<TValue, string>(
        v => JsonConvert.SerializeObject(v), v => JsonConvert.DeserializeObject<TValue>(v));

    private class EntityCacheKeyFactory : IModelCacheKeyFactory
    {
        public object Create(DbContext context, bool designTime) => (((SugarContext)context)._entityType, designTime);
    }
}
