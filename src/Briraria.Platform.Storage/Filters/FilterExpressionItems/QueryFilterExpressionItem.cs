/*
 * Represents a group of filters as one boolean expression. Its And children, one disjunction of
 * its Or children and an optional extra lambda are joined with And. ToTopLevelExpression supplies
 * a parameter of the entity type, and count items use it to build predicates over collection
 * elements.
 */
using System.Linq.Expressions;

using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.FilterItems;
using Briraria.Platform.Storage.Predicates;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
	public class QueryFilterExpressionItem : FilterExpressionItem
	{
		public QueryFilterItem RawQueryFilterItem => (QueryFilterItem)RawFilterItem;
		public Type EntityType => RawQueryFilterItem.EntityType;
		public List<FilterExpressionItem> OrItems { get; private set; } = [];

		public QueryFilterExpressionItem(QueryFilterItem rawQueryFilterItem, ProviderArgs providerArgs) : base(rawQueryFilterItem, providerArgs)
		{
			FillAndItems();
			FillOrItems();
		}

		/// <summary>
		/// Wraps the query filter and entity type in a raw item first, then builds the child items
		/// as the other constructor does.
		/// </summary>
		public QueryFilterExpressionItem(QueryFilter filter, Type entityType, ProviderArgs providerArgs) : this(new QueryFilterItem(filter, entityType), providerArgs)
		{
		}

		void FillOrItems()
		{
			var orItems = RawQueryFilterItem.OrItems.Where(f => !f.SkipFilter);

			foreach (var item in orItems)
			{
				OrItems.Add(ExpressionItemFactory.Create(item, ProviderArgs));
			}
		}

		Expression? GetExtraExpressionReady(Expression member)
		{
			if (RawQueryFilterItem.ExtraExpression != null)
			{
				var replaceRawMethod = ParameterReplacer.GetReplaceParameterRawExpressionMethod();

				var extraExpression = RawQueryFilterItem.ExtraExpression;

				// The extra lambda's single parameter is swapped for the current member, inlining
				// its body; the replacer method is invoked through reflection.
				return (Expression?)replaceRawMethod.Invoke(null, [extraExpression.Body, extraExpression.Parameters[0], member]);
			}

			return null;
		}

		protected override Expression? ToExpressionInner(Expression member)
		{
			var andExpressions = GetAndExpressions(member);
			// All Or children become one expression; if Or yields null, nothing is appended.
			var orExpressions = OrItems.Select(i => i.ToExpression(member)).Where(expr => expr != null).Or();

			if (orExpressions != null)
			{
				andExpressions = andExpressions.Append(orExpressions);
			}

			var extraExpression = GetExtraExpressionReady(member);

			if (extraExpression != null)
			{
				andExpressions = andExpressions.Append(extraExpression);
			}

			// For example, two And children, two Or children and an extra expression give a1 && a2
			// && (o1 || o2) && extra.
			return andExpressions.And();
		}

		public (Expression? expression, ParameterExpression parameter) ToTopLevelExpression()
		{
			// The parameter is named by collection depth, so at depth 0 it is x.
			var parameter = Expression.Parameter(EntityType, ParameterName);
			var queryFilterExpression = ToExpression(parameter);

			return (queryFilterExpression, parameter);
		}

		public Expression? ToTopLevelExpressionNoParameter()
		{
			var (expression, _) = ToTopLevelExpression();

			return expression;
		}
	}
}
