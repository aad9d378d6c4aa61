using System;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.FilterItems
{
    /// <summary>
    /// Представляет фильтр, включающий в себя операцию Any или All, применимую к коллекции или Null к навигационному свойству.
    /// </summary>
    public class ExistanceFilterItem : CollectionFilterItem
    {
        /// <inheritdoc />
        /// <param name="value">Фильтр, включюищйи в себя операцию Any, All ии Count для фильтрации сущностей с коллекциями.</param>
        /// <param name="entityType">Тип сущности, над которой выполняется фильтрация.</param>
        /// <param name="operationType">Тип операции фильтр-элемента, относящийся к существованию сущности или Null.</param>
        /// <param name="entityProperty">Тип свойства сущности, над которой выполняется операция.</param>
        /// <param name="parent">Элемент-родитель данного элемента во фильтре.</param>
        /// <param name="collectionDeepnessLevel">
        /// Текущий уровень погружения в коллекции при рекурсивном формировании фильтра.
        /// </param>
        /// <param name="getLambdaExpressionForLinkedQueryable">
        /// Метод получения лямбды, которая обратится к связанному запросу для пролонгирования цепочки запросов.
        /// </param>
        public ExistanceFilterItem(
            QueryFilter? value,
            Type entityType,
            OperationType operationType,
            PropertyInfo entityProperty,
            FilterItem parent,
            int collectionDeepnessLevel,
            Func<IServiceProvider, LambdaExpression> getLambdaExpressionForLinkedQueryable)
            : base(entityProperty, parent, collectionDeepnessLevel, getLambdaExpressionForLinkedQueryable)
        {
            // A null filter means a bare existence or null check with no nested condition, so
            // FilterItem stays unset.
            if (value != null)
            {
                // This uses the level the base constructor stored, not the raw argument.
                FilterItem = new QueryFilterItem(value, entityType, null, this, CollectionDeepnessLevel);    
            }
            
            OperationType = operationType;
            EntityType = entityType;
            // This runs after the nested filter is attached, so the filter is already present when
            // the flag is recomputed.
            RecalculateTreeContainsFullText();
        }

        /// <summary>
        /// Тип операции фильтр-элемента, относящийся к существованию сущности или null.
        /// </summary>
        public OperationType OperationType { get; }

        /// <summary>
        /// Тип сущности, над которой выполняется операция.
        /// </summary>
        public Type EntityType { get; }
    }
}
