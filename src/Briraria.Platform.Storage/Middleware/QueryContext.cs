/*
 * Carries the input and output of one read query through a middleware pipeline. It holds the
 * queryable Source, an optional Predicate or TransformQueryable, the QueryType that picks the
 * operation, and the Result that a query middleware fills in. Its constructors only forward the
 * user, user data, database context, cache and cancellation token to MiddlewareContextBase, and
 * only the last one also sets Source.
 */
using System.Security.Claims;
using Briraria.Platform.Middleware;
using Microsoft.Extensions.Caching.Memory;
// ReSharper disable ConvertToUsingDeclaration

namespace Briraria.Platform.Storage.Middleware;

/// <summary> Контекст для запросов на выборку </summary>
/// <inheritdoc />
public class QueryContext<TSource> : MiddlewareContextBase
{
    /// <summary>
    /// Takes the user from ClaimsPrincipal.Current and passes null user data and a null database
    /// context, so Source must be set before the query runs.
    /// </summary>
    public QueryContext(IMemoryCache cache = null, CancellationToken cancellationToken = default) :
        base(ClaimsPrincipal.Current, null, null, cache, cancellationToken: cancellationToken)
    {
    }
    
    public QueryContext(ClaimsPrincipal user, IMemoryCache cache = null, IDictionary<string, object> userData = null, IDbContext db = null, CancellationToken cancellationToken = default):
        base (user, userData, db, cache, cancellationToken: cancellationToken)
    {
    }

    /// <summary>
    /// The cache argument is used only when data.Cache is null; otherwise the cache of the given
    /// context wins.
    /// </summary>
    [Obsolete("Используйте другой конструктор")]
    public QueryContext(MiddlewareContextBase data, IMemoryCache cache = null) :
        this(data.User, data.Cache ?? cache, data.UserData, data.Db, data.CancellationToken)
    {
    }

    public QueryContext(MiddlewareContextBase data) :
        this(data.User, data.Cache, data.UserData, data.Db, data.CancellationToken)
    {
    }

    /// <summary>
    /// The interface form passes no cache, so the new context has none even if the source context
    /// held one.
    /// </summary>
    public QueryContext(IMiddlewareContext data) : this(data.User, null, data.UserData, data.Db, data.CancellationToken)
    {
    }

    public QueryContext(IDbContext db, IQueryable<TSource> source, ClaimsPrincipal user, IMemoryCache cache = null,
        IDictionary<string, object> userData = null, CancellationToken cancellationToken = default) : base(user, userData, db, cache,
        cancellationToken: cancellationToken)
    {
        Source = source;
    }

    public IQueryable<TSource> Source { get; set; }

    /// <summary>
    /// When null, QueryWare calls the unfiltered overload for the operations that have one.
    /// </summary>
    public System.Linq.Expressions.Expression<Func<TSource, bool>> Predicate { get; set; }

    /// <summary>
    /// Holds the boxed outcome, for example an int for Count or a List&lt;TSource&gt; for List;
    /// Load leaves it as it was.
    /// </summary>
    public object Result { get; set; }

    public QueryType QueryType { get; set; }

    /// <summary>
    ///     Пробрасывание в запрос с отложенным выполнением (как правило, Select)
    /// </summary>
    public Func<IQueryable<TSource>, IQueryable<object>> TransformQueryable { get; set; }
}
