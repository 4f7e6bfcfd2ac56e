// Stand-in for the SqlSugar ORM package (not served here): the client members the repositories
// call, handing each call on to EF Core Sqlite, so queries run as SQL on the real file.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace SqlSugar;

public enum DbType
{
    /// <summary>
    /// Sqlite is the only provider in this stub, unlike SqlSugar's DbType, which also lists MySql,
    /// SqlServer, Oracle, PostgreSQL and others; the value is never read, and every context opens
    /// Sqlite.
    /// </summary>
    Sqlite
}

public enum DataFilterType
{
    InsertByObject,
    UpdateByObject
}

public class ConnectionConfig
{
    public DbType DbType { get; set; }
    public string ConnectionString { get; set; }
    /// <summary>
    /// This flag is never read in this stub: each call opens and disposes its own EF Core context.
    /// In SqlSugar, false leaves the connection open until it is closed by hand.
    /// </summary>
    public bool IsAutoCloseConnection { get; set; }
}

/// <summary>
/// Handed to Aop.DataExecuting once per stored property of the entity being written.
/// </summary>
public class DataFilterModel
{
    internal object Entity { get; init; }
    public DataFilterType OperationType { get; init; }
    public string PropertyName { get; init; }

    public void SetValue(object value) => Entity.GetType().GetProperty(PropertyName)!.SetValue(Entity, value);
}

public class AopProvider
{
    public Action<object, DataFilterModel> DataExecuting { get; set; }
}

public interface ISqlSugarClient
{
    AopProvider Aop { get; }
    AdoProvider Ado { get; }
    ISugarQueryable<T> Queryable<T>() where T : class;
    Insertable<T> Insertable<T>(T entity) where T : class;
    Insertable<T> Insertable<T>(List<T> entities) where T : class;
    Updateable<T> Updateable<T>(T entity) where T : class;
    Deleteable<T> Deleteable<T>() where T : class;
}

/// <summary>
/// Every call opens its own context, so one client serves concurrent callers.
/// </summary>
public class SqlSugarClient : ISqlSugarClient
{
    public SqlSugarClient(ConnectionConfig config)
    {
        Config = config;
        Ado = new AdoProvider(this);
    }

    public ConnectionConfig Config { get; }
    public AopProvider Aop { get; } = new();
    public AdoProvider Ado { get; }

    internal SugarContext Context(Type entityType = null) => new(Config.ConnectionString, entityType);

    public ISugarQueryable<T> Queryable<T>() where T : class
    {
        var context = Context(typeof(T));
        return new SugarQueryable<T>(context, context.Set<T>().AsNoTracking());
    }

    public Insertable<T> Insertable<T>(T entity) where T : class => new(this, new List<T> { entity });
    public Insertable<T> Insertable<T>(List<T> entities) where T : class => new(this, entities);
    public Updateable<T> Updateable<T>(T entity) where T : class => new(this, entity);
    public Deleteable<T> Deleteable<T>() where T : class => new(this);

    internal void RunAop(object entity, DataFilterType operation, SugarContext context)
    {
        if (Aop.DataExecuting == null)
        {
            return;
        }
        foreach (var property in context.Model.FindEntityType(entity.GetType())!.GetProperties().Where(p => p.PropertyInfo != null))
        {
            Aop.DataExecuting(property.PropertyInfo!.GetValue(entity),
                new DataFilterModel { Entity = entity, OperationType = operation, PropertyName = property.Name });
        }
    }
}

/// <summary>
/// Runs the configuration action on itself once, as the scope it stands for does.
/// </summary>
public class SqlSugarScope : SqlSugarClient
{
    public SqlSugarScope(ConnectionConfig config, Action<SqlSugarClient> configAction) : base(config)
    {
        configAction?.Invoke(this);
    }
}

public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Where(Expression<Func<T, bool>> predicate);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> key);
    ISugarQueryable<T> Take(int count);
    ISugarQueryable<T> Distinct();
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector);
    Task<List<T>> ToListAsync();
    Task<T> FirstAsync();
    bool Any();
}

internal class SugarQueryable<T>(SugarContext context, IQueryable<T> query) : ISugarQueryable<T>
{
    public ISugarQueryable<T> Where(Expression<Func<T, bool>> predicate) => new SugarQueryable<T>(context, query.Where(predicate));
    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> key) => new SugarQueryable<T>(context, Descending(Unboxed(key)));
    public ISugarQueryable<T> Take(int count) => new SugarQueryable<T>(context, query.Take(count));
    public ISugarQueryable<T> Distinct() => new SugarQueryable<T>(context, query.Distinct());
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector) => new SugarQueryable<TResult>(context, query.Select(selector));

    public async Task<List<T>> ToListAsync()
    {
        await using (context)
        {
            return await query.ToListAsync();
        }
    }

    public async Task<T> FirstAsync()
    {
        await using (context)
        {
            return await query.FirstOrDefaultAsync();
        }
    }

    public bool Any()
    {
        using (context)
        {
            return query.Any();
        }
    }

    // x => (object)x.CreatedAt is ordered by the member itself, so the order runs as SQL.
    private static LambdaExpression Unboxed(Expression<Func<T, object>> key)
    {
        return key.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert
            ? Expression.Lambda(convert.Operand, key.Parameters)
            : key;
    }

    private IQueryable<T> Descending(LambdaExpression key) =>
        query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), nameof(Queryable.OrderByDescending),
            new[] { typeof(T), key.ReturnType }, query.Expression, Expression.Quote(key)));
}
