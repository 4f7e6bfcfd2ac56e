// Stand-in for the SqlSugar ORM package (not served here): insert, update, delete and raw SQL,
// handed on to EF Core Sqlite.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

/// <summary>
/// Runs the insert hook on each entity, inserts them and writes the identities back into them.
/// </summary>
public class Insertable<T>(SqlSugarClient client, List<T> entities) where T : class
{
    public async Task<int> ExecuteCommandAsync()
    {
        await using var context = client.Context(typeof(T));
        foreach (var entity in entities)
        {
            client.RunAop(entity, DataFilterType.InsertByObject, context);
        }
        context.AddRange(entities);
        return await context.SaveChangesAsync();
    }

    public async Task<int> ExecuteReturnIdentityAsync()
    {
        await ExecuteCommandAsync();
        return (int)Key(entities.Last());
    }

    public async Task<bool> ExecuteCommandIdentityIntoEntityAsync()
    {
        return await ExecuteCommandAsync() == entities.Count;
    }

    private static object Key(T entity)
    {
        using var context = new SugarContext(null, typeof(T));
        return context.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties[0].PropertyInfo!.GetValue(entity);
    }
}

/// <summary>
/// Updates every stored column of the row with the entity's key; no matching row gives 0.
/// </summary>
public class Updateable<T>(SqlSugarClient client, T entity) where T : class
{
    public async Task<int> ExecuteCommandAsync()
    {
        await using var context = client.Context(typeof(T));
        client.RunAop(entity, DataFilterType.UpdateByObject, context);
        context.Entry(entity).State = EntityState.Modified;
        try
        {
            return await context.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            return 0;
        }
    }
}

public class Deleteable<T>(SqlSugarClient client) where T : class
{
    private Expression<Func<T, bool>> _predicate = x => true;

    public Deleteable<T> Where(Expression<Func<T, bool>> predicate)
    {
        _predicate = predicate;
        return this;
    }

    public async Task<int> ExecuteCommandAsync()
    {
        await using var context = client.Context(typeof(T));
        return await context.Set<T>().Where(_predicate).ExecuteDeleteAsync();
    }
}

/// <summary>
/// Runs the SQL it is given as it is.
/// </summary>
public class AdoProvider(SqlSugarClient client)
{
    public async Task<int> ExecuteCommandAsync(string sql)
    {
        await using var context = client.Context();
        return await context.Database.ExecuteSqlRawAsync(sql);
    }

    public async Task<object> GetScalarAsync(string sql)
    {
        await using var context = client.Context();
        var connection = context.Database.GetDbConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }
}
