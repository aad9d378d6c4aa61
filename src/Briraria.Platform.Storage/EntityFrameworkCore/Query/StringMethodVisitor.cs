/*
 * Normalizes case in string StartsWith, EndsWith and Contains calls. VisitMethodCall pushes each
 * call while its children are visited, so VisitMember can tell that a member sits inside such a
 * call and hand it to a fresh MemberVisitor. Afterwards the call is compared with its rewritten
 * form, and the side that was left alone also gets ToUpper, so both sides share one case.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query;

public class StringMethodVisitor : ExpressionVisitor
{
  private static readonly MethodInfo ToUpper = typeof(string).GetMember("ToUpper").First() as MethodInfo;
  private readonly IClassTypeProvider _classTypeProvider;
  private readonly DbContext _context;
  private readonly Stack<MethodCallExpression> _methodCallExpressions = new Stack<MethodCallExpression>();

  public StringMethodVisitor(ICurrentDbContext context, IClassTypeProvider classTypeProvider)
  {
    _context = context.Context;
    _classTypeProvider = classTypeProvider;
  }

  protected override Expression VisitMethodCall(MethodCallExpression node)
  {
    _methodCallExpressions.Push(node);
    var newNode = base.VisitMethodCall(node);
    _methodCallExpressions.Pop();

    if (node.Method.DeclaringType == typeof(string)
      && node.Method.Name is "StartsWith" or "EndsWith" or "Contains")
    {
      if (newNode is MethodCallExpression calledNode)
      {
        // Expressions are compared by reference. For x.Name.Contains(term) with Name not case
        // sensitive, the receiver becomes x.Name.ToUpper() while the arguments stay the same, so
        // the second branch adds term.ToUpper(). When both sides or neither changed, the call is
        // returned as rewritten.
        if (node.Object == calledNode.Object && !node.Arguments.SequenceEqual(calledNode.Arguments))
        {
          return calledNode.Update(Expression.Call(calledNode.Object, ToUpper), calledNode.Arguments);
        }
        else if (node.Object != calledNode.Object && node.Arguments.SequenceEqual(calledNode.Arguments))
        {
          return calledNode.Update(calledNode.Object, node.Arguments.Select(e => e.Type == typeof(string) ? Expression.Call(e, ToUpper) : e));
        }
      }
    }
    return newNode;
  }

  protected override Expression VisitMember(MemberExpression node)
  {
    if (_methodCallExpressions.TryPeek(out var methodCallExpression) && methodCallExpression.Method.DeclaringType == typeof(string)
      && methodCallExpression.Method.Name is "StartsWith" or "EndsWith" or "Contains")
    {
      var declaringType = node.Member.DeclaringType;
      if (declaringType?.Namespace != null && (node.Expression is MemberExpression or ParameterExpression or UnaryExpression { NodeType: ExpressionType.Convert }))
      {
        var memberVisitor = new MemberVisitor(_context, _classTypeProvider);
        return memberVisitor.Visit(node);
      }
    }
    return base.VisitMember(node);
  }
}
