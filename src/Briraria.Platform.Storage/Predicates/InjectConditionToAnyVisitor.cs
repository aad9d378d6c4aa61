/*
 * Rewrites each Queryable.Any call met while visiting a tree so it filters its source with one
 * stored condition, replacing whatever predicate the call had.
 */
using System.Linq;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Predicates;

/// <summary>
/// Выражение, где внедряется условие в Any
/// </summary>
internal class InjectConditionToAnyVisitor : ExpressionVisitor
{
    private readonly Expression _condition;

    public InjectConditionToAnyVisitor(Expression condition)
    {
        _condition = condition;
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (node.Method.DeclaringType == typeof(Queryable)
            && node.Method.Name == "Any")
        {
            // The matched call is rebuilt, not visited further, so Any calls inside its source
            // stay unchanged; the condition must fit Any's predicate for the same element type.
            return Expression.Call(typeof(Queryable), "Any", node.Method.GetGenericArguments(), node.Arguments[0], _condition);
        }

        return base.VisitMethodCall(node);
    }
}
