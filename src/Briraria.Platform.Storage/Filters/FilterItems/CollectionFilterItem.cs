using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.Filters.FilterItems
{
    /// <summary>
    /// Элемент-фильтр для коллекции.
    /// </summary>
    public abstract class CollectionFilterItem : FilterItem
    {
        /// <inheritdoc />
        /// <param name="getLambdaExpressionForLinkedQueryable">
        /// Метод получения лямбды, которая обратится к связанному запросу
        /// </param>
        protected CollectionFilterItem(
            PropertyInfo entityProperty,
            FilterItem parent,
            int collectionDeepnessLevel,
            Func<IServiceProvider, LambdaExpression> getLambdaExpressionForLinkedQueryable):base(entityProperty, parent,collectionDeepnessLevel)
        {
            // Stored unevaluated; the lambda is built only when a service provider is supplied.
            GetLambdaExpressionForLinkedQueryable= getLambdaExpressionForLinkedQueryable;
        }

        /// <summary>
        /// Элемент-фильтр, который применяется к полям сущности, на которую сфокусирован данный фильтр-элемент.
        /// </summary>
        public QueryFilterItem FilterItem { get; protected init; }

        /// <inheritdoc />
        public override IEnumerable<FilterItem> ChildrenDeep
        {
            get
            {
                // Children from the And items come first, then the nested filter with all its
                // descendants.
                foreach (var c in ChildrenDeepFromAndItems)
                {
                    yield return c;
                }

                // A collection item may have no nested filter, in which case only the And-item
                // children are returned.
                if (FilterItem == null)
                {
                    yield break;
                }

                foreach (var c in FilterItem.CurrentAndChildrenDeep)
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// Метод получения лямбды, которая обратится к связанному запросу.
        /// </summary>
        public Func<IServiceProvider, LambdaExpression> GetLambdaExpressionForLinkedQueryable { get; }
    }
}
