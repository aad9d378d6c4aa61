/*
 * Base of the expression items. It holds the raw filter item and the provider arguments, builds
 * And children through the factory, and fixes how an item becomes an expression. ToExpression
 * first steps from the container to the item's own property, when one is set, and hands that
 * member to the subclass.
 */
using System.Linq.Expressions;
using System.Reflection;

using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters.FilterItems;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
	public abstract class FilterExpressionItem(FilterItem rawFilterItem, ProviderArgs providerArgs)
	{
		public FilterItem RawFilterItem { get; private set; } = rawFilterItem;
		public ProviderArgs ProviderArgs { get; private set; } = providerArgs;
		public List<FilterExpressionItem> AndItems { get; private set; } = [];

		protected int CollectionDeepnessLevel => RawFilterItem.CollectionDeepnessLevel;
		public string ParameterName => "x" + (CollectionDeepnessLevel == 0 ? "" : CollectionDeepnessLevel.ToString());
		public PropertyInfo? EntityProperty => RawFilterItem.EntityProperty;

		public bool TreeContainsFullText => RawFilterItem.TreeContainsFullText;

		protected void FillAndItems()
		{
			// Raw items marked SkipFilter are left out and get no expression item.
			var andItems = RawFilterItem.AndItems!.Where(f => !f.SkipFilter);

			foreach (var item in andItems)
			{
				AndItems.Add(ExpressionItemFactory.Create(item, ProviderArgs));
			}
		}

		protected IEnumerable<Expression> GetAndExpressions(Expression currentLevelMember)
		{
			// The sequence is lazy, so child expressions are built only when it is enumerated;
			// children that return null are dropped before joining.
			return AndItems.Select(i => i.ToExpression(currentLevelMember)).Where(expr => expr != null);
		}

		protected virtual Expression GetCurrentLevelMember(Expression containerOrRealMember)
		{
			// Without an entity property the item works directly on the expression it was given.
			if (EntityProperty == null)
			{
				return containerOrRealMember;
			}

			return containerOrRealMember.Property(EntityProperty);
		}

		public Expression ToExpression(Expression containerOrRealMember)
		{
			var realMember = GetCurrentLevelMember(containerOrRealMember);

			return ToExpressionInner(realMember)!;
		}

		protected abstract Expression? ToExpressionInner(Expression member);
	}
}
