/*
 * Turns a QueryFilter object into a tree of filter items by reading its public properties through
 * reflection and their attributes. The constructor calls FillItems, which sends each non-null
 * property value by its runtime type either to one of the AddOperationSet overloads or to a nested
 * QueryFilterItem. The child items go into AndItems or OrItems. Comparison operations become
 * leaves at the current collection depth, and collection operations open a child one level deeper.
 * After the children are built, FindPrimaryKey reads the key metadata from the filter type, and
 * the full-text flag is recomputed over the finished subtree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Attributes;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Filters.FilterItems
{
    /// <summary>
    /// Элемент-фильтр, явлющийся базовым при фильтрации сущностей.
    /// </summary>
    public class QueryFilterItem : FilterItem
    {
        /// <summary>
        /// Built by FindPrimaryKey and resolved only on first read through
        /// EntityInterfacePrimaryKeyProperties. Child ComparisonFilterItems can therefore hold a
        /// reference to this item before the list exists.
        /// </summary>
        private Lazy<List<PropertyInfo>> _entityInterfacePrimaryKeyProperties;

        /// <inheritdoc />
        public QueryFilterItem(
            QueryFilter filter,
            Type entityType,
            PropertyInfo entityProperty,
            FilterItem parent,
            int collectionDeepnessLevel)
            : base(entityProperty, parent, collectionDeepnessLevel)
        {
            // EntityType must be set before FillItems, because CreateForInnerLogicalItem passes it
            // to every nested And/Or item.
            EntityType = entityType;
            FillItems(filter);

            var filterType = filter.GetType();
            FindPrimaryKey(filterType);

            ExtraExpression = filter.ExtraBaseExpression;
            // Runs last, because it walks ChildrenDeep. That enumeration is empty until FillItems
            // has filled AndItems and OrItems.
            RecalculateTreeContainsFullText();
        }

        /// <summary>
        /// Универсальный конструктор.
        /// </summary>
        /// <param name="filter">Фильтр для сравнения сущностей.</param>
        /// <param name="entityType">Тип сущности, над которой выполняется фильтрация.</param>
        public QueryFilterItem(QueryFilter filter, Type entityType) : this(filter, entityType, null, null, 0)
        {
        }

        /// <summary>
        /// Key metadata comes from the PrimaryKeyAttribute on the filter type, not on the entity
        /// type. If that attribute is absent, PrimaryKeyPropertyNames and
        /// LambdaExpressionByPrimaryKeys keep their default values.
        /// </summary>
        private void FindPrimaryKey(Type filterType)
        {
            var pkAttribute = filterType.GetCustomAttributes<PrimaryKeyAttribute>().FirstOrDefault();
            if (pkAttribute != null)
            {
                PrimaryKeyPropertyNames = pkAttribute.KeyProperties;
                LambdaExpressionByPrimaryKeys = pkAttribute.GetLambdaExpressionForLinkedTvp();
            }

            // Deferred so that reflection over the key properties runs only when a caller, such as
            // a full-text ComparisonFilterItem, actually asks for them.
            _entityInterfacePrimaryKeyProperties = new Lazy<List<PropertyInfo>>(() =>
            {
                var result = new List<PropertyInfo>();
                // The result keeps the order of PrimaryKeyPropertyNames. For names {"A", "B"} it
                // yields [Owner.A, Owner.B].
                foreach (var propName in PrimaryKeyPropertyNames)
                {
                    var prop = filterType.GetProperty(propName);
                    if (prop == null)
                    {
                        throw new FilterException($"Свойство первичного ключа {propName} не найдено в " +
                                                  $"типе фильтра {filterType.FullName}.");
                    }

                    // A key name is first found on the filter type. It is then mapped to the
                    // same-named property of the owner type declared by the filter property's
                    // PropertyOwnerAttribute, so the result holds entity properties, not filter
                    // properties.
                    var ownerAttribute = prop.GetCustomAttributes(false).OfType<PropertyOwnerAttribute>().FirstOrDefault();
                    var ownerProperty = ownerAttribute.OwnerType.GetProperty(propName);
                    if (ownerProperty == null)
                    {
                        throw new FilterException($"Свойство первичного ключа {propName} не найдено в " +
                                                  $"типе сущности {ownerAttribute.OwnerType.FullName}.");
                    }

                    result.Add(ownerProperty);
                }

                return result;
            });
        }

        /// <summary>
        /// Each property of the operation set that has a value and an OperationTypeAttribute
        /// becomes one ComparisonFilterItem at the current depth. For example, a StringOperationSet
        /// with only Contains set yields a single item with OperationType.Contains.
        /// </summary>
        private void AddOperationSet(
            SimpleOperationSet value,
            PropertyInfo[] filterProperties,
            PropertyInfo entityProperty,
            string propertyName)
        {
            foreach (var filterProperty in filterProperties)
            {
                var filterValue = filterProperty.GetValue(value);
                // Skipping nulls is how unset operations drop out. It also matters because the
                // ComparisonFilterItem constructor used below throws ArgumentException on a null
                // value.
                if (filterValue == null)
                {
                    continue;
                }
            
                var filterPropertyAttributes = filterProperty.GetCustomAttributes(false);
                var operationType = filterPropertyAttributes.OfType<OperationTypeAttribute>().FirstOrDefault();
                if (operationType == null)
                {
                    continue;
                }

                var comparisonItem = new ComparisonFilterItem(operationType.OperationType, filterValue, entityProperty, propertyName, this, CollectionDeepnessLevel);
                AndItems.Add(comparisonItem);
            }
        }

        /// <summary>
        /// Collection operations move one level deeper into collections. At depth 0, each Any/All
        /// or Count child is created with depth 1.
        /// </summary>
        private void AddOperationSet(CollectionOperationSet value, PropertyInfo[] filterProperties, Type linkedEntityType, PropertyInfo entityProp,
            Func<IServiceProvider, LambdaExpression>? getLambdaExpressionForLinkedQueryable)
        {
            var nextDeepnessLevel = CollectionDeepnessLevel+1;
            
            foreach (var filterProperty in filterProperties)
            {
                var filterValue = filterProperty.GetValue(value);
                if (filterValue == null)
                {
                    continue;
                }
                
                var operationType = filterProperty.GetCustomAttributes(false).OfType<OperationTypeAttribute>().FirstOrDefault();
                if (operationType == null)
                {
                    continue;
                }

                FilterItem newFilterItem;

                // Existence operations expect the property value to be a QueryFilter, and Count
                // expects a CountOperationSet. Any other attributed operation raises
                // NotImplementedException carrying the operation name.
                if (operationType.OperationType.IsExistance())
                {
                    newFilterItem = new ExistanceFilterItem((QueryFilter) filterValue,
                        linkedEntityType, operationType.OperationType, entityProp, this, nextDeepnessLevel,
                        getLambdaExpressionForLinkedQueryable);
                }
                else if (operationType.OperationType.IsCount())
                {
                    newFilterItem = new CountFilterItem((CountOperationSet) filterValue, linkedEntityType, entityProp, this,
                        nextDeepnessLevel,
                        getLambdaExpressionForLinkedQueryable);
                }
                else
                {
                    throw new NotImplementedException(operationType.OperationType.ToString());
                }

                AndItems.Add(newFilterItem);
            }
        }
        
        /// <summary>
        /// The property name picks the item kind. A polymorphic link, indicated by a non-null
        /// lambda, is treated like a collection at depth + 1, while a plain reference stays at the
        /// current depth.
        /// </summary>
        private void AddOperationSet(XToOneOperationSet value, PropertyInfo[] filterProperties, Type linkedEntityType, PropertyInfo entityProperty,
            Func<IServiceProvider, LambdaExpression>? getLambdaExpressionForLinkedQueryable)
        {
            foreach (var filterProperty in filterProperties)
            {
                var filterValue = filterProperty.GetValue(value);
                if (filterValue == null)
                {
                    continue;
                }

                // Case order matters, since the first matching case wins: the guarded Matches and
                // IsNull cases must be checked before their unguarded forms.
                switch (filterProperty.Name)
                {
                    case nameof(OperationSets.XToOneOperationSet<QueryFilter>.Matches) when getLambdaExpressionForLinkedQueryable != null:
                        AndItems.Add(new ExistanceFilterItem((QueryFilter)filterValue,
                            linkedEntityType, OperationType.Any, entityProperty, this, CollectionDeepnessLevel+1,
                            getLambdaExpressionForLinkedQueryable));
                        continue;
                    case nameof(OperationSets.XToOneOperationSet<QueryFilter>.Matches):
                        AndItems.Add(new QueryFilterItem((QueryFilter)filterValue,
                            linkedEntityType, entityProperty, this, CollectionDeepnessLevel));
                        continue;
                    // On a polymorphic link, IsNull = true becomes an existence check with
                    // OperationType.None and no inner filter, and IsNull = false becomes
                    // OperationType.Any.
                    case nameof(XToOneOperationSet.IsNull) when getLambdaExpressionForLinkedQueryable != null && filterValue.Equals(true):
                        AndItems.Add(new ExistanceFilterItem(null,
                            linkedEntityType, OperationType.None, entityProperty, this, CollectionDeepnessLevel+1,
                            getLambdaExpressionForLinkedQueryable));
                        continue;
                    case nameof(XToOneOperationSet.IsNull) when getLambdaExpressionForLinkedQueryable != null:
                        AndItems.Add(new ExistanceFilterItem(null,
                            linkedEntityType, OperationType.Any, entityProperty, this, CollectionDeepnessLevel+1,
                            getLambdaExpressionForLinkedQueryable));
                        continue;
                    // Without a linked lambda, IsNull is compared directly on the navigation
                    // property, using that property's own name.
                    case nameof(XToOneOperationSet.IsNull):
                        AndItems.Add(new ComparisonFilterItem(OperationType.IsNull, (bool?)filterValue, entityProperty, entityProperty.Name, this, CollectionDeepnessLevel));
                        continue;
                    default:
                        continue;
                }
            }
        }
        
        /// <summary>
        /// Items nested in And/Or keep this item's entity type and depth, because they filter the
        /// same entity.
        /// </summary>
        private QueryFilterItem CreateForInnerLogicalItem(QueryFilter filter, int collectionDeepnessLevel)
        {
            return new QueryFilterItem(filter, EntityType, null, this, collectionDeepnessLevel);
        }

        /// <summary>
        /// Every public property of the filter is examined. Null values are ignored, so only the
        /// parts the caller filled in produce items.
        /// </summary>
        private void FillItems(QueryFilter filter)
        {
            var typeProperties = filter.GetType().GetProperties();
            foreach (var typeProperty in typeProperties)
            {
                var filterProperty = typeProperty.GetValue(filter);
                if (filterProperty == null)
                {
                    continue;
                }

                var filterPropTypes = filterProperty.GetType().GetProperties();
                var targetTypeAttribute = typeProperty.GetCustomAttributes(false).OfType<NavigationPropertyAttribute>().FirstOrDefault();
                var ownerAttribute = typeProperty.GetCustomAttributes(false).OfType<PropertyOwnerAttribute>().FirstOrDefault();
                var targetType = targetTypeAttribute?.TargetType;

                // A non-null result means the property carries a PolymorphicAttribute. Then
                // entityProp stays null, and CollectionFilterExpressionItem later builds the
                // member access from the lambda rather than from a PropertyInfo.
                var getLambdaExpressionForLinkedQueryable = GetLambdaExpressionForLinkedQueryable(typeProperty);
                
                // For non-polymorphic properties, the entity property is looked up by the filter
                // property's name on the declared owner type. When no owner attribute is present,
                // it is null.
                var entityProp =
                    getLambdaExpressionForLinkedQueryable == null
                        ? ownerAttribute?.OwnerType.GetRequiredProperty(typeProperty.Name)
                        : null;

                // Checks run in this order: simple set, collection set, to-one set, nested
                // QueryFilter, then the And/Or lists recognised by name. A value matching none of
                // them is ignored.
                if (filterProperty is SimpleOperationSet simpleOperationSet)
                {
                    AddOperationSet(simpleOperationSet, filterPropTypes, entityProp, typeProperty.Name);
                }
                else if (filterProperty is CollectionOperationSet collectionOperationSet)
                {
                    AddOperationSet(collectionOperationSet, filterPropTypes, targetType, entityProp, getLambdaExpressionForLinkedQueryable);
                }
                else if (filterProperty is XToOneOperationSet xToOneOperationSet)
                {
                    AddOperationSet(xToOneOperationSet, filterPropTypes, targetType, entityProp, getLambdaExpressionForLinkedQueryable);
                }
                else if (filterProperty is QueryFilter queryFilter)
                {
                    // A nested filter on a navigation property becomes a child QueryFilterItem
                    // over the target type at the same depth.
                    AndItems.Add(new QueryFilterItem(queryFilter, targetType,
                        entityProp, this, CollectionDeepnessLevel));
                }
                else if (typeProperty.Name == FilterConstants.And)
                {
                    foreach (var andFilterInner in (IEnumerable<QueryFilter>)filterProperty)
                    {
                        AndItems.Add(CreateForInnerLogicalItem(andFilterInner, CollectionDeepnessLevel));
                    }
                }
                else if (typeProperty.Name == FilterConstants.Or)
                {
                    foreach (var orFilterInner in (IEnumerable<QueryFilter>)filterProperty)
                    {
                        // Only this branch fills OrItems. Everything else is added to AndItems.
                        OrItems.Add(CreateForInnerLogicalItem(orFilterInner, CollectionDeepnessLevel));
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the property has no PolymorphicAttribute. That null is what selects
        /// the non-polymorphic paths in FillItems and in the XToOne cases.
        /// </summary>
        private static Func<IServiceProvider, LambdaExpression>? GetLambdaExpressionForLinkedQueryable(PropertyInfo propertyInfo)
        {
            var polymorphicAttribute = propertyInfo.GetCustomAttributes(false).OfType<PolymorphicAttribute>().FirstOrDefault();
            
            return polymorphicAttribute?.GetLambdaExpressionForLinkedQueryable();
        }

        /// <summary>
        /// Элемент-фильтры, при операции Or. Фильтры в коллекции схлопываются по Or.
        /// </summary>
        public List<FilterItem> OrItems { get; private set; } = new List<FilterItem>();

        /// <inheritdoc />
        public override IEnumerable<FilterItem> ChildrenDeep
        {
            get
            {
                // Pre-order traversal: all And items, each followed by its own descendants, then
                // the Or items in the same way. RecalculateTreeContainsFullText relies on it
                // reaching every node.
                foreach (var item in AndItems.Concat(OrItems))
                {
                    yield return item;
                    foreach(var c in item.ChildrenDeep)
                        yield return c;   
                }
            }
        }

        /// <summary>
        /// Тип сущности, над которой выполняется фильтрация.
        /// </summary>
        public Type EntityType { get; private set; }

        /// <summary>
        /// Свойства первичного ключа страницы. В порядке объавления.
        /// </summary>
        public string[] PrimaryKeyPropertyNames { get; private set; }

        /// <summary>
        /// Функция получения LinkedExpression для TVP.
        /// </summary>
        public Func<IServiceProvider, IEnumerable<IKeyRecord>, LambdaExpression>? LambdaExpressionByPrimaryKeys { get; private set; }

        /// <summary>
        /// Дополнительный фильтр на уровне репозитория. Не единжой.
        /// </summary>
        public LambdaExpression ExtraExpression { get; set; }

        /// <summary>
        /// PK фильтра, аннотированные свойствами сущности. Лениво, только для рекурсивных вызовов.
        /// </summary> 
        public List<PropertyInfo> EntityInterfacePrimaryKeyProperties => _entityInterfacePrimaryKeyProperties.Value;
    }
}
