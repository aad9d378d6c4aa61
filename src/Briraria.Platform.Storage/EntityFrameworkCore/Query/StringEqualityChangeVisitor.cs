/*
 * Replaces each == or != between two string-typed operands with a call to the static
 * string.Equals(string, string), negated for !=. Other binary expressions are visited as usual.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

public class StringEqualityChangeVisitor : ExpressionVisitor
{
  private static readonly MethodInfo _equalsWithMethodInfo = typeof(string).GetRuntimeMethod("Equals", [typeof(string), typeof(string)]);

  protected override Expression VisitBinary(BinaryExpression node)
  {
    if (node.Right.Type == typeof(string) && node.Left.Type == typeof(string))
    {
      if (node.NodeType is ExpressionType.Equal
        or ExpressionType.NotEqual)
      {
        // The call keeps the original operands without visiting them, so string comparisons nested
        // inside them are left as they were.
        var newNode = Expression.Call(null, _equalsWithMethodInfo, node.Left, node.Right);
        if (node.NodeType == ExpressionType.Equal)
        {
          return newNode;
        }

        return Expression.Not(newNode);
      }
    }
    return base.VisitBinary(node);
  }
}
