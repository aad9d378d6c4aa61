/*
 * Builds a raw or interpolated SQL query over the entity set that an IDbContext maps to the type
 * T, so T need not be the entity's own CLR type. Each public method looks up a cached pair of
 * closed methods, keyed by model, T and SQL method: DbContext.Set<> and the EF Core FromSql
 * method, both closed over the mapped entity type. It calls the pair by reflection and casts the
 * entity query back to IQueryable<T>, which IQueryable's covariance allows when the entity type
 * derives from or implements T.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore;

public static class DbContextRelationalQueryableExtensions
{
    /// <summary>
    /// Picks the generic Set&lt;TEntity&gt;() with one type parameter and no arguments, so the
    /// overload that takes an entity name is not matched.
    /// </summary>
    private static readonly MethodInfo SetMethod = typeof(DbContext).GetMethod("Set", 1, Type.EmptyTypes)!;

    private static readonly MethodInfo FromSqlRawMethod =
        typeof(RelationalQueryableExtensions).GetMethod(nameof(RelationalQueryableExtensions.FromSqlRaw))!;

    private static readonly MethodInfo FromSqlInterpolatedMethod =
        typeof(RelationalQueryableExtensions).GetMethod(nameof(RelationalQueryableExtensions.FromSqlInterpolated))!;

    /// <summary>
    /// Holds one method pair per model, T and SQL method, so raw and interpolated calls for the
    /// same T get separate entries and contexts with different models never share a mapping.
    /// </summary>
    private static readonly ConcurrentDictionary<(IModel Model, Type Type, MethodInfo SqlMethod), (MethodInfo SetMethod, MethodInfo FromSqlMethod)>
        Cache =
            new();

    public static IQueryable<T> FromSqlRaw<T>(
        this IDbContext context,
        string sql,
        params object[] parameters)
        where T : class
    {
        var (setMethod, fromSqlMethod) = Cache.GetOrAdd((context.Model, typeof(T), FromSqlRawMethod),
            key => { return GetOrCreateGenericMethods(context, key.Type, key.SqlMethod); });
        // Invoke runs on the context object itself, so the object behind IDbContext must be a
        // DbContext at runtime or reflection throws.
        var dbSet = setMethod.Invoke(context, null)!;
        return (IQueryable<T>)fromSqlMethod.Invoke(null, new object[] { dbSet, sql, parameters })!;
    }

    public static IQueryable<T> FromSqlInterpolated<T>(
        this IDbContext context,
        [Microsoft.EntityFrameworkCore.Query.NotParameterized]
        FormattableString sql)
        where T : class
    {
        var (setMethod, fromSqlMethod) = Cache.GetOrAdd((context.Model, typeof(T), FromSqlInterpolatedMethod),
            key => { return GetOrCreateGenericMethods(context, key.Type, key.SqlMethod); });
        var dbSet = setMethod.Invoke(context, null)!;
        return (IQueryable<T>)fromSqlMethod.Invoke(null, new object[] { dbSet, sql })!;
    }

    private static (MethodInfo SetMethod, MethodInfo FromSqlMethod) GetOrCreateGenericMethods(
        IDbContext context,
        Type interfaceType,
        MethodInfo targetMethod)
    {
        // The entity's CLR type comes from the model's mapping of the requested type, and both
        // generic methods are closed over it, not over T.
        var entityType = context.GetEntityType(interfaceType).ClrType;
        var setMethod = SetMethod.MakeGenericMethod(entityType);
        var fromSqlMethod = targetMethod.MakeGenericMethod(entityType);
        return (setMethod, fromSqlMethod);
    }
}
