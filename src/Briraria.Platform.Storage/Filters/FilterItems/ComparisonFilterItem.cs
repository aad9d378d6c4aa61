using System;
using System.Collections.Generic;
using System.Reflection;
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Properties;

namespace Briraria.Platform.Storage.Filters.FilterItems
{
    /// <summary>
    /// Элемент-фильтр, применяемый к значимому свойству сущности.
    /// </summary>
    public class ComparisonFilterItem : FilterItem
    {
        private Lazy<QueryFilterItem> _closestQueryFilterItemParent;
        private Lazy<List<PropertyInfo>> _entityTypePrimaryKeyProperties;

        /// <inheritdoc />
        public ComparisonFilterItem(
            OperationType operationType,
            object value,
            PropertyInfo entityProperty,
            string propertyName,
            FilterItem parent,
            int collectionDeepnessLevel)
            : base(entityProperty, parent, collectionDeepnessLevel)
        {
            OperationType = operationType;
            Value = value;
            PropertyName = propertyName;
            // Only this constructor rejects a null value; the other constructor accepts null and
            // leaves PropertyName null. The fields are assigned first, but the instance is never
            // returned when this throws.
            if (value == null)
            {
                throw new ArgumentException(Resources.FilterValueNotSpecified);
            }

            // Init must run after OperationType is assigned, because the full-text flag is derived
            // from it.
            Init();
        }

        /// <inheritdoc />
        public ComparisonFilterItem(OperationType operationType, object value, FilterItem parent, int collectionDeepnessLevel)
            : base(null, parent, collectionDeepnessLevel)
        {
            OperationType = operationType;
            Value = value;
            Init();
        }

        private void Init()
        {
            RecalculateTreeContainsFullText();
            // The ancestor walk is deferred until first access and then cached. The result is the
            // nearest QueryFilterItem ancestor, or null if the chain has none.
            _closestQueryFilterItemParent = new Lazy<QueryFilterItem>(
                () =>
                {
                    QueryFilterItem? result = null;
                    foreach (var parent in ParentsTowardsRoot)
                    {
                        if (parent is QueryFilterItem query)
                        {
                            result = query;
                            break;
                        }
                    }

                    return result;
                });
            
            // With the default Lazy mode, an exception thrown here is cached, so every later
            // access rethrows it.
            _entityTypePrimaryKeyProperties = new Lazy<List<PropertyInfo>>(() =>
            {
                var queryFilter = ClosestQueryFilterItemParent;
                // For full-text search, a missing query ancestor or a missing key list fails here
                // with a named error rather than later during expression building.
                if (IsFullText)
                {
                    if (queryFilter == null)
                    {
                        throw new FilterException(Resources.ParentQueryFilterNotFoundForFT.F(nameof(QueryFilterItem)));
                    }

                    if (queryFilter.EntityInterfacePrimaryKeyProperties == null)
                    {
                        throw new ArgumentNullException(nameof(queryFilter.EntityInterfacePrimaryKeyProperties));
                    }
                }

                return queryFilter.EntityInterfacePrimaryKeyProperties;
            });
        }

        /// <summary>
        /// Тип операции сравнения.
        /// </summary>
        public OperationType OperationType { get; private set; }

        /// <summary>
        /// Значение фильтра.
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// Имя свойства сущности, к которому применен фильтр, если свойство указано.
        /// Может быть null.
        /// </summary>
        public string? PropertyName { get; private set; }

        /// <inheritdoc />
        public override IEnumerable<FilterItem> ChildrenDeep
        {
            // A comparison is always a leaf: it yields no descendants.
            get { yield break; }
        }

        /// <summary>
        /// Содержит ли фильтр полнотекстовый поиск
        /// </summary>
        public bool IsFullText => OperationType == OperationType.FullText;

        /// <summary>
        /// Подготовленные данные для полнотекстового поиска
        /// </summary>
        public FullTextData? FullTextData { get; set; }
        
        /// <summary>
        /// Search проперти value, если OperationType - full text
        /// </summary>
        public string? FullTextValue => (Value as FullTextTargetSet)?.Value;

        /// <summary>
        /// Опции JB для полнотекстового поиска, получаемые в операции FullText
        /// </summary>
        public FullTextQueryOptions? FullTextQueryOptions => (Value as FullTextTargetSet)?.Options;

        /// <summary>
        /// Количество результатов для пропуска во время батчевой полнотекстовой выборки
        /// </summary>
        public int? FullTextDataBatchHitsSkipCount { get; set; }

        /// <summary>
        /// Количество результатов для выборки во время батчевой полнотекстовой выборки
        /// </summary>
        public int? FullTextDataBatchHitsTakeCount { get; set; }

        /// <summary>
        /// Все результаты полнотекстового поиска
        /// </summary>
        public IEnumerable<FullTextResultHit>? AllFullTextResultHit { get; set; }

        /// <summary>
        /// Ближайший QueryFilterItem вверх по иерархии
        /// </summary>
        public QueryFilterItem? ClosestQueryFilterItemParent => _closestQueryFilterItemParent.Value;

        /// <summary>
        /// Свойства PK Entity.
        /// Нужны, когда надо вручную строить выражения, в которых используются возможности linq2entities по работе с навигационными свойствами,
        /// например, для полнотекстового поиска.
        /// </summary>
        /// <remarks>Порядок совпадает с <see cref="Briraria.Platform.Storage.Model.IKeyEntity.PrimaryKeys"/></remarks>
        public List<PropertyInfo> EntityTypePrimaryKeyProperties => _entityTypePrimaryKeyProperties.Value;

        public override bool RecalculateTreeContainsFullText()
        {
            // The assignment also returns the value. A leaf has no children, so only its own
            // operation decides the flag.
            return TreeContainsFullText = IsFullText;
        }

        /// <summary>
        /// Null when no QueryFilterItem ancestor exists.
        /// </summary>
        public Type? EntityType => ClosestQueryFilterItemParent?.EntityType;
    }
}
