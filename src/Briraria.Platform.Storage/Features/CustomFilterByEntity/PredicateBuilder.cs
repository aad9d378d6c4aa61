/*
 * Accumulates linked-type section expressions for one entity filter. On Build, it attaches them to
 * the FilterPredicate that was created up front. Every Build returns that same instance and
 * replaces its Sections with the current list.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System;
using System.Linq;

namespace Briraria.Platform.Storage.Features.CustomFilterByEntity
{
    public class PredicateBuilder<TEntity> : IPredicateBuilder
    {
        private IFilterPredicate _filterPredicate;
        /// <summary>
        /// Duplicate linked types are kept here, but Build's ToDictionary then throws
        /// ArgumentException.
        /// </summary>
        private List<(Type SectionType, LambdaExpression SectionPredicate)> _sections = new List<(Type SectionType, LambdaExpression SectionPredicate)>();

        internal PredicateBuilder(Expression<Func<TEntity, bool>> predicate, bool skipQueryRoot = false)
        {
            _filterPredicate = new FilterPredicate<TEntity>(predicate, skipQueryRoot);
        }

        /// <summary>
        /// Each section maps a TLinked to its TEntity. Returns this for chaining.
        /// </summary>
        public PredicateBuilder<TEntity> AddSection<TLinked>(Expression<Func<TLinked, TEntity>> sectionPredicate)
        {
            _sections.Add((typeof(TLinked), sectionPredicate));
            return this;
        }

        IFilterPredicate IPredicateBuilder.Build()
        {
            _filterPredicate.Sections = _sections.ToDictionary(x => x.SectionType, x => x.SectionPredicate);
            return _filterPredicate;
        }
    }
}
