/*
 * Holds one entity filter expression, its skip-query-root flag and the sections keyed by linked
 * type that PredicateBuilder attaches on build.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Features.CustomFilterByEntity
{
    public class FilterPredicate<TEntity> : IFilterPredicate
    {
        /// <summary>
        /// Null until PredicateBuilder's Build assigns it after construction.
        /// </summary>
        public IReadOnlyDictionary<Type, LambdaExpression> Sections { get; set; }

        public LambdaExpression Filter { get; }

        public bool SkipQueryRoot { get; }

        internal FilterPredicate(Expression<Func<TEntity, bool>> filterExpression, bool skipQueryRoot)
        {
            Filter = filterExpression;
            SkipQueryRoot = skipQueryRoot;
        }
    }
}
