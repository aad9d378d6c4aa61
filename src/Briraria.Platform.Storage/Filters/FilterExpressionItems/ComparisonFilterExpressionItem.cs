/*
 * Turns one raw comparison filter into a boolean expression over the member that the base class
 * passes in. GetComparison first builds the right-hand operand. A target set expands to its own
 * expression and a target set list to an array expression. Any other value becomes a constant
 * converted to the member's type, except for full-text and null checks, which use no constant. The
 * operation type then picks an Expression node, a string helper or an Enum.HasFlag call. Full-text
 * matching instead inlines a primary-key predicate from the closest query filter into the member's
 * container.
 */
using System.Linq.Expressions;
using System.Reflection;

using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Extensions;
using Briraria.Platform.Storage.Filters.FilterItems;
using Briraria.Platform.Storage.FullText;
using Briraria.Platform.Storage.Predicates;

namespace Briraria.Platform.Storage.Filters.FilterExpressionItems
{
	public class ComparisonFilterExpressionItem : FilterExpressionItem
	{
		public ComparisonFilterItem RawComparisonFilterItem => (ComparisonFilterItem)RawFilterItem;
		public OperationType OperationType => RawComparisonFilterItem.OperationType;
		public object Value => RawComparisonFilterItem.Value;
		public string PropertyName => RawComparisonFilterItem.PropertyName;
		/// <summary>
		/// True when the item is full-text, has no entity property and still names a property;
		/// GetFullTextExpression then treats the passed expression itself as the container instead
		/// of taking the owner of a member access.
		/// </summary>
		public bool IsFTGroup => RawComparisonFilterItem.IsFullText && EntityProperty == null && PropertyName.HasValue();

		public ComparisonFilterExpressionItem(ComparisonFilterItem rawComparisonFilterItem, ProviderArgs providerArgs) : base(rawComparisonFilterItem, providerArgs)
		{
		}

		Expression GetComparison(Expression member)
		{
			Expression? value = null;

			if (Value is ComparisonTargetSet targetSet)
			{
				value = targetSet.CreateExpression(member, ProviderArgs.ServiceProvider);
			}
			else if (Value is IComparisonTargetSetList collectionSet)
			{
				value = collectionSet.CreateArrayExpression();
			}
			else
			{
				// Full-text, IsNull and IsNullOrEmpty compare against no converted constant, so
				// for them value stays null and is never read.
				if (OperationType != OperationType.FullText && OperationType != OperationType.IsNull && OperationType != OperationType.IsNullOrEmpty)
				{
					value = member.ConvertedConstant(Value);
				}
			}

			// An operation type not listed yields null, and GetAndExpressions in the base class
			// drops null results from the combined filter.
			return OperationType switch
			{
				OperationType.Equal => Expression.Equal(member, value!),
				OperationType.NotEqual => Expression.NotEqual(member, value!),
				OperationType.IsNull => IsNull(member),
				OperationType.IsNullOrEmpty => IsNullOrEmpty(member),
				OperationType.In => member.ArrayContains(value!),
				OperationType.NotIn => Expression.Not(member.ArrayContains(value!)),
				OperationType.Less => Expression.LessThan(member, value!),
				OperationType.LessOrEqual => Expression.LessThanOrEqual(member, value!),
				OperationType.Greater => Expression.GreaterThan(member, value!),
				OperationType.GreaterOrEqual => Expression.GreaterThanOrEqual(member, value!),
				OperationType.Contains => member.StringContains(value!),
				OperationType.NotContains => Expression.Not(member.StringContains(value!)),
				OperationType.StartsWith => member.StringStartsWith(value!),
				OperationType.NotStartsWith => Expression.Not(member.StringStartsWith(value!)),
				OperationType.EndsWith => member.StringEndsWith(value!),
				OperationType.NotEndsWith => Expression.Not(member.StringEndsWith(value!)),
				OperationType.Like => member.StringLike(value!),
				OperationType.NotLike => Expression.Not(member.StringLike(value!)),
				OperationType.FullText => GetFullTextExpression(member)!,
				OperationType.HasFlag => GetHasFlagExpression(member, value!),
				_ => null!,
			};
		}

		Expression GetHasFlagExpression(Expression member, Expression value)
		{
			// HasFlag is called on the non-nullable enum, so a nullable member is unwrapped
			// through its Value property and a nullable constant through the operand of its
			// conversion node; the flag argument is then converted to Enum to match the method's
			// parameter.
			var operand = member.Type.IsNullable() ? Expression.Property(member, "Value") : member;
			var operandValue = value.Type.IsNullable() ? ((UnaryExpression)value).Operand : value;
			var hasFlag = typeof(Enum).GetMethod("HasFlag")!;

			return Expression.Call(operand, hasFlag, [Expression.Convert(operandValue, typeof(Enum))]);
		}

		private Expression IsNull(Expression member)
		{
			// Strings go to IsNullOrEmpty, so an IsNull filter on a string also matches, or
			// excludes, empty strings.
			if (member.Type == typeof(string))
			{
				return IsNullOrEmpty(member);
			}

			var value = member.ConvertedConstant(null);

			// Value holds a flag here: true gives member == null and false gives member != null.
			if (!(bool)Value)
			{
				return Expression.NotEqual(member, value);
			}

			return Expression.Equal(member, value);
		}

		Expression IsNullOrEmpty(Expression member)
		{
			var value = member.ConvertedConstant(null);

			// With Value true the result is member == null || member == "", and with false it is
			// member != null && member != "", so the two flags give exact negations.
			var isnull = (bool)Value ? Expression.Equal(member, value) : Expression.NotEqual(member, value);
			var emptyExpression = Expression.Constant("");

			if ((bool)Value)
			{
				isnull = Expression.OrElse(isnull, Expression.Equal(member, emptyExpression));
			}
			else
			{
				isnull = Expression.AndAlso(isnull, Expression.NotEqual(member, emptyExpression));
			}

			return isnull;
		}

		Expression? GetFullTextExpression(Expression fullTextMemberOrParent)
		{
			var data = RawComparisonFilterItem.FullTextData;

			// Without full-text data the comparison is null and the item drops out of the
			// enclosing And.
			if (data == null)
			{
				return null;
			}

			// AllFullTextResultHit takes precedence over the batch hits; either one is turned into
			// key records using the entity's primary key properties.
			var recordSet = (RawComparisonFilterItem.AllFullTextResultHit ?? data.BatchHits).GetIKeyRecords(RawComparisonFilterItem.EntityTypePrimaryKeyProperties);

			// For a full-text group the passed expression already is the container; otherwise it
			// must be a member access, and its owning object is used.
			var containerExpression = IsFTGroup ? fullTextMemberOrParent : ((MemberExpression)fullTextMemberOrParent).Expression!;

			// A cast around the container is stripped, so the predicate is applied to the uncast
			// object.
			if (containerExpression.NodeType is ExpressionType.Convert or ExpressionType.ConvertChecked)
			{
				containerExpression = ((UnaryExpression)containerExpression).Operand;
			}

			// Builds a predicate that matches the found primary keys, then replaces its parameter
			// with the container so its body is inlined into the surrounding filter.
			var lambdaExpression = RawComparisonFilterItem.ClosestQueryFilterItemParent.LambdaExpressionByPrimaryKeys(ProviderArgs.ServiceProvider, recordSet);

			return ParameterReplacer.ReplaceParameterRaw(lambdaExpression.Body, lambdaExpression.Parameters[0], containerExpression);
		}

		protected override Expression? ToExpressionInner(Expression member)
		{
			return GetComparison(member);
		}
	}
}
