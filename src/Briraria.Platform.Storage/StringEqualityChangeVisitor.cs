using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// A visitor to render string equality expression into the specific form for RDBMS.
	/// </summary>
	public class StringEqualityChangeVisitor : ExpressionVisitor
	{
		/// <see cref="StringEqualityChangeVisitor.VisitBinary"/>
		private static readonly MethodInfo _equalsWithMethodInfo =
			typeof(string).GetRuntimeMethod("Equals", new[] { typeof(string), typeof(string) });

		/// <inheritdoc cref="ExpressionVisitor.VisitBinary"/>
		protected override Expression VisitBinary(BinaryExpression node)
		{
			if (node.Right.Type == typeof(string)
				&& node.Left.Type == typeof(string)
				&& node.NodeType is (ExpressionType.Equal or ExpressionType.NotEqual))
			{
				var expr = Expression.Call(null, _equalsWithMethodInfo, node.Left, node.Right);

				return node.NodeType == ExpressionType.Equal
					? expr
					: Expression.Not(expr);
			}

			return base.VisitBinary(node);
		}
	}
}
