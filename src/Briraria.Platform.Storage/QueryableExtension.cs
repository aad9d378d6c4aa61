/*
 * Builds OR-combined query filters with LinqKit and filters a query by a type resolved at runtime
 * from the context's assembly.
 */
using Briraria.Platform.Metadata;
using LinqKit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage
{
    public static class QueryableExtension
    {
        public static IQueryable<TItem> In<TItem, TKey>(this IQueryable<TItem> source,
            IEnumerable<TKey> keys,
            Func<TKey, Expression<Func<TItem, bool>>> keyComparer)
        {
            // Or changes the starter itself, so its result is not needed; with no keys, LinqKit's
            // default starter evaluates to false and no rows match.
            var predicate = PredicateBuilder.New<TItem>();
            foreach (var key in keys)
            {
                predicate.Or(keyComparer(key));
            }

            return source.Where(predicate);
        }

        public static IQueryable<TItem> In<TItem>(this IQueryable<TItem> source,
            IEnumerable<Expression<Func<TItem, bool>>> expressionsFromItems)
        {
            var predicate = PredicateBuilder.New<TItem>();
            foreach (var expressionFromItem in expressionsFromItems)
            {
                predicate.Or(expressionFromItem);
            }

            return source.Where(predicate);
        }

        /// <summary>
        /// A class type is filtered directly. For any other type, the parts of its full name are
        /// rejoined with the model part's first character dropped, and the type is loaded from the
        /// context's assembly; loading throws if it is not found.
        /// </summary>
        public static IQueryable<TResult> OfType<TResult>(this IQueryable source, IDbContext context)
        {
            if (typeof(TResult).IsClass)
            {
                return source.OfType<TResult>();
            }

            var method = typeof(Queryable).GetMethod(nameof(Queryable.OfType));
            var (parent, model) = typeof(TResult).FullName.Deconstruct();
            var typeName = $"{parent}.{model[1..]}, {context.GetType().Assembly.GetName().Name}";
            var type = Type.GetType(typeName, true);
            return (IQueryable<TResult>)method.MakeGenericMethod(type)
                .Invoke(null, new object[] { source });
        }
    }
}
