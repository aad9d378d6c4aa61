/*
 * Serves query results from the context's memory cache, keyed by the query kind plus the SQL EF
 * Core generates for the filtered and optionally transformed source. On a miss it runs the rest of
 * the pipeline and caches the result for three seconds.
 */
using Briraria.Platform.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Briraria.Platform.Storage.Middleware;

public class CacheWare<T> : IMiddleware<QueryContext<T>>
{
    public async Task InvokeAsync(QueryContext<T> context, Briraria.Platform.Middleware.Delegate<QueryContext<T>> next)
    {
        // the SQL text carries the values that the predicate captures
        var source = context.Predicate == null ? context.Source : context.Source.Where(context.Predicate);
        string key = context.QueryType.ToString() + (context.TransformQueryable?.Invoke(source) ?? (IQueryable)source).ToQueryString();

        if (context.Cache != null && context.Cache.TryGetValue(key, out object value))
        {
            context.Result = value;
        }
        else
        {
            await next(context);
            // Stores whatever Result next produced, null included; with no Cache on the context
            // nothing is looked up or stored, so next runs every time.
            context.Cache?.Set(key, context.Result, new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromSeconds(3)));
        }
    }
}
