using System;
using System.Linq;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;
using Briraria.Platform.Storage.Properties;

namespace Briraria.Platform.Storage.Filters.FilterItems
{
    /// <summary>
    /// Представляет фильтр, включающий в себя операцию Count, применимую к коллекции.
    /// </summary>
    public class CountFilterItem : CollectionFilterItem
    {
        /// <inheritdoc />
        /// <param name="value">Фильтр, включющий в себя операцию Count.</param>
        /// <param name="entityType">Тип сущности, над которой выполняется фильтрация.</param>
        /// <param name="entityProperty">Тип свойства сущности, над которым выполняется подсчет количества элементов.</param>
        /// <param name="parent">Элемент-родитель данного элемента во фильтре.</param>
        /// <param name="collectionDeepnessLevel">
        /// Текущий уровень погружения в коллекции при рекурсивном формировании фильтра.
        /// </param>
        /// <param name="getLambdaExpressionForLinkedQueryable">
        /// Метод получения лямбды, которая обратится к связанному запросу для пролонгирования цепочки запросов.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Параметр <paramref name="value"/> не содержит фильтра и значения.
        /// </exception>
        public CountFilterItem(
            CountOperationSet value,
            Type entityType,
            System.Reflection.PropertyInfo entityProperty,
            FilterItem parent,
            int collectionDeepnessLevel,
            Func<IServiceProvider, System.Linq.Expressions.LambdaExpression> getLambdaExpressionForLinkedQueryable)
            :base(entityProperty, parent,collectionDeepnessLevel, getLambdaExpressionForLinkedQueryable)
        {
            // A null set fails with ArgumentException, not ArgumentNullException, so callers
            // catching the latter will miss it.
            Value = value;
            if (value == null)
            {
                throw new ArgumentException(Resources.FilterCountNoOperationSpecified);
            }
            
            if (value.BaseFilter != null)
            {
                // The nested filter is built for the collection's element type, with this item as
                // its parent. Without a BaseFilter, FilterItem stays unset and all items are
                // counted.
                FilterItem = new QueryFilterItem(value.BaseFilter, entityType, null, this, collectionDeepnessLevel);
            }

            // Comparisons must be added before the full-text flag is recomputed, so that they are
            // taken into account.
            AddComparisonItems();
            RecalculateTreeContainsFullText();
        }
        
        private void AddComparisonItems()
        {
            // Reflection reads the runtime type, so properties of a derived set are included.
            // GetProperties does not guarantee an order, so AndItems may come in any order.
            var properties = Value.GetType().GetProperties();
            foreach (var property in properties)
            {
                var value = property.GetValue(Value);
                // The type test also rejects null. Only populated ComparisonTargetSet values that
                // carry an OperationTypeAttribute become AND-ed comparisons; everything else is
                // silently skipped.
                if (value == null || !(value is ComparisonTargetSet))
                {
                    continue;
                }

                var attribute = property.GetCustomAttributes(false).OfType<OperationTypeAttribute>().FirstOrDefault();
                if (attribute == null)
                {
                    continue;
                }

                var operationType = attribute.OperationType;
                AndItems.Add(new ComparisonFilterItem(operationType, value, this, CollectionDeepnessLevel));
            }
        }

        /// <summary>
        /// Операция подсчета количества элементов в выбранной коллекции.
        /// </summary>
        public CountOperationSet Value { get; }
    }
}
