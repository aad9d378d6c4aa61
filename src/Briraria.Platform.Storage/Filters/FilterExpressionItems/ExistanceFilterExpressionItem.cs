/*
 * Builds an existence test on a collection member by calling the Enumerable method named by the
 * operation type, with an optional predicate from a nested query filter.
 */
using System.Linq.Expressions;

using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters.FilterItems;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
	public class ExistanceFilterExpressionItem : CollectionFilterExpressionItem
	{
		public QueryFilterExpressionItem FilterItem;
		public ExistanceFilterItem RawExistanceFilterItem => (ExistanceFilterItem)RawFilterItem;
		public OperationType OperationType => RawExistanceFilterItem.OperationType;
		public Type EntityType => RawExistanceFilterItem.EntityType;

		public ExistanceFilterExpressionItem(ExistanceFilterItem rawExistanceFilterItem, ProviderArgs providerArgs) : base(rawExistanceFilterItem, providerArgs)
		{
			if (RawExistanceFilterItem.FilterItem != null)
			{
				FilterItem = new(RawExistanceFilterItem.FilterItem, providerArgs);
			}
		}

		protected override Expression ToExpressionInner(Expression member)
		{
			// The parameter name carries the collection depth, so nested lambdas get distinct
			// names: x at depth 0, x1 at depth 1, x2 at depth 2.
			var entityParameter = Expression.Parameter(EntityType, ParameterName);

			var methodName = OperationType.ToExistanceMethodName();
			// With no nested filter, All gets a constant true predicate, while the other methods
			// are called without a predicate.
			var filter = FilterItem?.ToExpression(entityParameter) ?? (methodName == nameof(Enumerable.All) ? Expression.Constant(true) : null);
			Expression mainExpression;

			if (filter == null)
			{
				mainExpression = Expression.Call(
					typeof(Enumerable),
					methodName,
					[EntityType],
					[member]);
			}
			else
			{
				var lambda = Expression.Lambda(filter, entityParameter);
				mainExpression = Expression.Call(
					typeof(Enumerable),
					methodName,
					[EntityType],
					[member, lambda]);
			}

			// ProcessEnumerableCall lets the operation type adjust the finished call before it is
			// returned.
			mainExpression = OperationType.ProcessEnumerableCall(mainExpression);

			return mainExpression;
		}
	}
}
