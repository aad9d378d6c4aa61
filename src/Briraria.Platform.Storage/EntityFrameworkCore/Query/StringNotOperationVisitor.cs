/*
 * Widens negated string tests so that a null input also passes: !x.Name.StartsWith(p) becomes
 * !x.Name.StartsWith(p) || x.Name == null. For a Like call the null check is on its second
 * argument, and Contains on a non-string receiver is left as is.
 */
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

public class StringNotOperationVisitor : ExpressionVisitor
{
  private IReadOnlyCollection<string> _convertibleStringOperations = new List<string>() { "StartsWith", "EndsWith", "Contains", "Like" };

  protected override Expression VisitUnary(UnaryExpression node)
  {
    if (node.NodeType == ExpressionType.Not)
    {
      if (node.Operand is MethodCallExpression m)
      {
        if (_convertibleStringOperations.Contains(m.Method.Name))
        {
          if (m.Method.Name == "Like")
          {
            return Expression.OrElse(base.VisitUnary(node), Expression.Equal(m.Arguments[1], Expression.Constant(null)));
          }
          else if (m.Object?.Type == typeof(string))
          {
            return Expression.OrElse(base.VisitUnary(node), Expression.Equal(m.Object, Expression.Constant(null)));
          }
        }
      }
    }
    return base.VisitUnary(node);
  }
}
