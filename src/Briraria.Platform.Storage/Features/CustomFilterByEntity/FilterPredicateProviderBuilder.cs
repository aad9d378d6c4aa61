/*
 * Collects per-entity predicate builders and turns them into a FilterPredicateProvider. Sections
 * must be added before Build, because Build reads each builder's current sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Features.CustomFilterByEntity
{
    public class FilterPredicateProviderBuilder
    {
        private List<IPredicateBuilder> predicateBuilders = new List<IPredicateBuilder>();

        /// <summary>
        /// Returns the new builder so sections can be chained onto this predicate.
        /// </summary>
        public PredicateBuilder<TEntity> AddPredicate<TEntity>(Expression<Func<TEntity, bool>> predicate, bool skipQueryRoot = false)
        {
            var predicateBuilder = new PredicateBuilder<TEntity>(predicate, skipQueryRoot);
            predicateBuilders.Add(predicateBuilder);

            return predicateBuilder;

        }

        public FilterPredicateProvider Build()
        {
            // The Select is lazy, and the provider's constructor enumerates it.
            return new FilterPredicateProvider(predicateBuilders.Select(x => x.Build()));

        }

    }
}
