using System.Linq.Expressions;
using Briraria.Platform.Storage.Filters.FilterItems;
using Briraria.Platform.Storage.Predicates;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
    /// <summary>
    /// Представляет элемент выражения, образованный из фильтр-элемента, применяемого к коллекции сущностей.
    /// </summary>
    public abstract class CollectionFilterExpressionItem : FilterExpressionItem
    {
        /// <inheritdoc />
        protected CollectionFilterExpressionItem(CollectionFilterItem rawFilterItem,
            ProviderArgs providerArgs)
            : base(rawFilterItem, providerArgs)
        {
        }

        /// <summary>
        /// The cast always succeeds because the only constructor accepts a CollectionFilterItem.
        /// </summary>
        private CollectionFilterItem RawCollectionFilterItem => (CollectionFilterItem)RawFilterItem;
        
        /// <inheritdoc />
        protected override Expression GetCurrentLevelMember(Expression containerOrRealMember)
        {
            var getLambdaExpressionForLinkedQueryable = RawCollectionFilterItem.GetLambdaExpressionForLinkedQueryable;
            // Without a linked-queryable delegate, the member is resolved the usual way, by the
            // navigation property name.
            if (getLambdaExpressionForLinkedQueryable == null)
            {
                return base.GetCurrentLevelMember(containerOrRealMember);
            }

            // The delegate runs on every call. The lambda it returns must have at least one
            // parameter. Its body is inlined by putting the current member in place of that first
            // parameter.
            var lambdaForLinkedQueryable = 
                getLambdaExpressionForLinkedQueryable(ProviderArgs.ServiceProvider);
                
            // полиморфные связи, к примеру, конфигурируются, добавлением match свойств,
            // которые могут иметь произвольные имена
            // метод GetCurrentLevelContainerProperty по имени свойства навигации
            // вычисляет свойство или метод, которое нужно вызвать для сущности навигации
            // однако, к примеру, для полиморфных связей, свойство навигации - это интерефейс
            // определенный какой конкретно тип матчится - становится известно только после того,
            // как сконфигурирована цепочка INNER JOIN'ов
            return ParameterReplacer.ReplaceParameterRaw(
                lambdaForLinkedQueryable.Body,
                lambdaForLinkedQueryable.Parameters[0],
                containerOrRealMember);
        }
    }
}
