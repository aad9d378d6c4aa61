/*
 * Maps each raw filter item to its expression item by runtime type; an unknown type throws
 * NotImplementedException carrying that type's full name.
 */
using Briraria.Platform.Storage.Filters.FilterItems;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
	public class ExpressionItemFactory
	{
		/// <summary>
		/// Item constructors call this for each And or Or child, so a whole tree of raw items is
		/// converted through here.
		/// </summary>
		public static FilterExpressionItem Create(FilterItem rawItem, ProviderArgs providerArgs) => rawItem switch
		{
			ComparisonFilterItem comparisonFilterItem => new ComparisonFilterExpressionItem(comparisonFilterItem, providerArgs),
			CountFilterItem countItem => new CountFilterExpressionItem(countItem, providerArgs),
			ExistanceFilterItem existanceFilterItem => new ExistanceFilterExpressionItem(existanceFilterItem, providerArgs),
			QueryFilterItem queryFilterItem => new QueryFilterExpressionItem(queryFilterItem, providerArgs),
			_ => throw new NotImplementedException(rawItem.GetType().FullName)
		};
	}
}
