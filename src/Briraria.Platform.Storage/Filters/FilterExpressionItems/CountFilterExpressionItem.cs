/*
 * Builds a filter on a collection member by counting its elements, optionally only those that
 * match a nested query filter. The item's own child filters are then applied to that count. The
 * constructor wraps the nested filter and builds the child items once, and ToExpressionInner joins
 * their results with And.
 */
using System.Linq.Expressions;

using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.FilterItems;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
	public class CountFilterExpressionItem : CollectionFilterExpressionItem
	{
		public CountFilterItem RawCountFilterItem => (CountFilterItem)RawFilterItem;
		public QueryFilterExpressionItem? FilterItem { get; private set; }
		public CountOperationSet Value => RawCountFilterItem.Value;

		public CountFilterExpressionItem(CountFilterItem rawCountFilterItem, ProviderArgs providerArgs) : base(rawCountFilterItem, providerArgs)
		{
			if (RawCountFilterItem.FilterItem != null)
			{
				FilterItem = new(RawCountFilterItem.FilterItem, providerArgs);
			}

			FillAndItems();
		}

		Expression CountExpression(Expression member)
		{
			List<Expression> parameters = [member];

			if (FilterItem != null)
			{
				var (expression, parameter) = FilterItem.ToTopLevelExpression();

				if (expression != null)
				{
					var lambda = Expression.Lambda(expression, parameter);
					parameters.Add(lambda);
				}
			}

			// Enumerable.Count takes its element type from the member's first generic argument, so
			// the member must be a generic collection; the predicate overload is used only when
			// the nested filter produced an expression.
			return Expression.Call(
				typeof(Enumerable),
				"Count",
				[member.Type.GetGenericArguments()[0] ],
				[.. parameters]);
		}

		protected override Expression ToExpressionInner(Expression member)
		{
			var count = CountExpression(member);

			return GetAndExpressions(count).And();
		}
	}
}
