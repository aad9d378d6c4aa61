/*
 * Extension methods that run LINQ-style terminal operations by handing them to a query middleware
 * pipeline instead of executing them directly. Each method resolves a
 * Delegate<QueryContext<TSource>> from the service provider, writes Source, QueryType and, where
 * given, Predicate or TransformQueryable into the caller's context, awaits the delegate, then
 * casts context.Result to the return type. The pipeline must put a result of the matching runtime
 * type into Result for each QueryType, or the final cast throws. The predicate-less overloads
 * forward to their predicate overloads with a null predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Briraria.Platform.Middleware;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

namespace Briraria.Platform.Storage.Middleware
{
    public static class QueryableExtension
    {
        /// <summary>
        /// Only Source and QueryType are set; Predicate and TransformQueryable keep whatever the
        /// context already holds. Nothing is read back from Result, so any loading is left entirely
        /// to the pipeline.
        /// </summary>
        public static async Task LoadAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            // IServiceProvider.GetService returns null when nothing is registered for the type,
            // and awaiting a call on that null delegate throws NullReferenceException.
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.QueryType = QueryType.Load;

            // The context is mutated before the call and used again afterwards to read Result, so
            // the same instance must not be shared by concurrent queries.
            await queryDelegate(context);
        }

        public static async Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            // Forwards a null predicate to the overload below; the cast null resolves to the
            // Expression parameter.
            return await source.AnyAsync(null, provider, context);
        }

        public static async Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider, QueryContext<TSource> context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.Any;

            await queryDelegate(context);

            // Unboxing needs a boxed bool; a null Result throws NullReferenceException.
            return (bool) context.Result;
        }

        public static async Task<bool> AllAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider, QueryContext<TSource> context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            // Same flow as AnyAsync, with QueryType.All selecting the operation.
            context.QueryType = QueryType.All;

            await queryDelegate(context);

            return (bool) context.Result;
        }

        public static async Task<int> CountAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            // Forwards with a null predicate, which the predicate overload writes into
            // context.Predicate.
            return await source.CountAsync(null, provider, context);
        }

        public static async Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider, QueryContext<TSource> context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.Count;

            await queryDelegate(context);

            // Unboxing needs exactly a boxed int: if the pipeline stored a long, for example 5L,
            // this throws InvalidCastException even though the value fits.
            return (int) context.Result;
        }

        public static async Task<long> LongCountAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            return await source.LongCountAsync(null, provider, context);
        }

        public static async Task<long> LongCountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider,
                                                               QueryContext<TSource>    context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.LongCount;

            await queryDelegate(context);

            // Likewise this needs a boxed long; a boxed int such as 5 throws here.
            return (long) context.Result;
        }

        /// <summary>
        /// The grouping query is passed as TransformQueryable and not applied to source here, so
        /// the pipeline decides when the transform runs.
        /// </summary>
        public static async Task<IEnumerable<KeyCounter<TKey>>> GroupCountAsync<TEntity, TKey>(this IQueryable<TEntity>                              source,
                                                                                               Func<IQueryable<TEntity>, IQueryable<KeyCounter<TKey>>> transformQueryable,
                                                                                               IServiceProvider                                        provider,
                                                                                               QueryContext<TEntity>                                   context)
        {
            var queryDelegate = (Delegate<QueryContext<TEntity>>) provider.GetService(typeof(Delegate<QueryContext<TEntity>>));

            context.Source = source;
            context.TransformQueryable = transformQueryable;
            // QueryType.Count is used for a grouped result as well, so the pipeline has to tell
            // this call apart from a plain count, for example by TransformQueryable being set.
            context.QueryType = QueryType.Count;


            await queryDelegate(context);

            // Result must be a List<object> at run time; Cast is deferred, so an element that is
            // not a KeyCounter<TKey> fails only when the returned sequence is enumerated.
            return ((List<object>) context.Result).Cast<KeyCounter<TKey>>();
        }
        
        public static async Task<IEnumerable<TKey>> ToKeyRecordListForGroupAsync<TEntity, TKey>(this IQueryable<TEntity>                   source,
                                                                                                Func<IQueryable<TEntity>, IQueryable<TKey>> transformQueryable,
                                                                                                IServiceProvider                            provider,
                                                                                                QueryContext<TEntity>                       context)
            where TKey:class,IKeyRecord
        {
            var queryDelegate = (Delegate<QueryContext<TEntity>>) provider.GetService(typeof(Delegate<QueryContext<TEntity>>));

            context.Source = source;
            context.TransformQueryable = transformQueryable;
            // This also sets QueryType.Count, matching GroupCountAsync, even though a sequence of
            // keys comes back.
            context.QueryType = QueryType.Count;

            await queryDelegate(context);

            // Any IEnumerable<object> is accepted here, and the per-element cast to TKey is again
            // deferred until enumeration.
            return ((IEnumerable<object>) context.Result).Cast<TKey>();
        }

        public static async Task<TSource> FirstAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            return await source.FirstAsync(null, provider, context);
        }

        public static async Task<TSource> FirstAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider,
                                                              QueryContext<TSource>    context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.First;

            await queryDelegate(context);

            // For a value-type TSource a null Result throws on unboxing; for a reference type it
            // passes through as null.
            return (TSource) context.Result;
        }

        public static async Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            return await source.FirstOrDefaultAsync(null, provider, context);
        }

        public static async Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider,
                                                                       QueryContext<TSource> context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.FirstOrDefault;

            await queryDelegate(context);

            // When no element matches, the value returned is whatever the pipeline put in Result;
            // a null Result works for reference types but throws for value types.
            return (TSource) context.Result;
        }

        public static async Task<TSource> LastAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            return await source.LastAsync(null, provider, context);
        }

        public static async Task<TSource> LastAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider,
                                                             QueryContext<TSource>    context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.Last;

            await queryDelegate(context);

            // As with FirstAsync, the pipeline has to store an object of type TSource for this
            // cast to succeed.
            return (TSource) context.Result;
        }

        public static async Task<TSource> LastOrDefaultAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            return await source.LastOrDefaultAsync(null, provider, context);
        }

        public static async Task<TSource> LastOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider,
                                                                      QueryContext<TSource>    context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.LastOrDefault;

            await queryDelegate(context);

            // Same null handling as FirstOrDefaultAsync.
            return (TSource) context.Result;
        }

        public static async Task<TSource> SingleAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            return await source.SingleAsync(null, provider, context);
        }

        public static async Task<TSource> SingleAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider,
                                                               QueryContext<TSource>    context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.Single;

            await queryDelegate(context);

            // Whether more than one match throws depends on the pipeline, since this method only
            // reads Result back.
            return (TSource) context.Result;
        }

        public static async Task<TSource> SingleOrDefaultAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            return await source.SingleOrDefaultAsync(null, provider, context);
        }

        public static async Task<TSource> SingleOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate, IServiceProvider provider,
                                                                        QueryContext<TSource> context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.Predicate = predicate;
            context.QueryType = QueryType.SingleOrDefault;

            await queryDelegate(context);

            // Same null handling as FirstOrDefaultAsync.
            return (TSource) context.Result;
        }


        /// <summary>
        /// Does not set Predicate, so filtering must be built into source before this call.
        /// </summary>
        public static async Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.QueryType = QueryType.List;

            await queryDelegate(context);

            // Result must be exactly a List<TSource>; an array or another IEnumerable throws
            // InvalidCastException.
            return (List<TSource>) context.Result;
        }

        public static async Task<TSource[]> ToArrayAsync<TSource>(this IQueryable<TSource> source, IServiceProvider provider, QueryContext<TSource> context)
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.QueryType = QueryType.Array;

            await queryDelegate(context);

            // Result must be a TSource[]; a List<TSource> in Result throws InvalidCastException.
            return (TSource[]) context.Result;
        }

        /// <summary>
        /// The projection is passed as TransformQueryable while the context stays typed on TSource,
        /// so the pipeline returns the projected rows as objects.
        /// </summary>
        public static async Task<List<TNew>> ToListAsync<TSource, TNew>(this IQueryable<TSource>           source,
                                                                        Func<IQueryable<TSource>, IQueryable<TNew>> transformQueryable,
                                                                        IServiceProvider                            provider,
                                                                        QueryContext<TSource>                       context) where TNew : class
        {
            var queryDelegate = (Delegate<QueryContext<TSource>>) provider.GetService(typeof(Delegate<QueryContext<TSource>>));

            context.Source = source;
            context.TransformQueryable = transformQueryable;
            context.QueryType = QueryType.List;

            await queryDelegate(context);

            // ToList enumerates straight away, so an element that is not a TNew throws
            // InvalidCastException here rather than later in the caller.
            return ((IEnumerable<object>) context.Result).Cast<TNew>().ToList();
        }
    }
}
