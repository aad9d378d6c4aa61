/*
 * Rewrites a LINQ expression tree so that each IQueryable<TEntity> part it reaches is passed to
 * the modifier and replaced by the modifier's expression; these parts are EF Core query roots,
 * member accesses, and Where, Join or AsQueryable calls. GetModifiedQueryable walks the source's
 * expression and builds a new query on the same provider. Ordering and paging calls above a
 * replaced node are rebuilt so that their generic arguments follow the rewritten source. The
 * _modified flag lets nested SelectMany chains skip their source once a replacement has happened.
 */
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Predicates;

/// <summary>
/// Родитель визиторов, модифицирующих условия получения данных в репозиториях
/// </summary>
/// <typeparam name="TEntity">Тип результата</typeparam>
internal sealed class ModifierQueryableVisitor<TEntity> : ExpressionVisitor
{
    /// <summary>
    /// Becomes true on the first replacement, and this class never resets it.
    /// </summary>
    private bool _modified;
    private readonly IQueryable<TEntity> _source;
    private readonly Func<IQueryable<TEntity>, IQueryable<TEntity>> _modifyRootQuery;

    public ModifierQueryableVisitor(
        IQueryable<TEntity> source,
        Func<IQueryable<TEntity>, IQueryable<TEntity>> modifyRootQuery)
    {
        _source = source;
        _modifyRootQuery = modifyRootQuery;
    }

    public IQueryable<TEntity> GetModifiedQueryable()
    {
        var newExpression = Visit(_source.Expression);
        return _source.Provider.CreateQuery<TEntity>(newExpression);
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        // In a SelectMany over another SelectMany, the selector in argument 1 is visited first,
        // and the inner source is visited only if no replacement has happened yet.
        if (node.Method.Name == "SelectMany")
        {
            var firstRecursiveMethod = node.Arguments[0] as MethodCallExpression;
            if (firstRecursiveMethod != null
                && firstRecursiveMethod.Method.Name == "SelectMany")
            {
                var args = node.Arguments.ToArray();
                args[1] = Visit(node.Arguments[1]);

                if (_modified == false)
                {
                    args[0] = Visit(node.Arguments[0]);
                }

                // Expression.Call by declaring type and name resolves the generic method again
                // with the original type arguments; arguments after index 1 are kept unchanged.
                return Expression.Call(node.Method.DeclaringType, node.Method.Name, node.Method.GetGenericArguments(), args);
            }
        }

        if (!IsEntityQueryable(node))
        {
            return base.VisitMethodCall(node);
        }

        switch (node.Method.Name)
        {
            case "Where":
            case "Join":
            case "AsQueryable":
                // The whole call goes to the modifier without its inside being visited. With q =>
                // q.Where(p) as the modifier, source.Where(f) becomes source.Where(f).Where(p).
                return VisitModifiedQueryable(node);
            case "Skip":
            case "Take":
            case "AsTracking":
            case "AsNoTracking":
                var argsSkip = node.Arguments.ToArray();
                argsSkip[0] = Visit(node.Arguments[0]);
                // The element type comes from the rewritten source's first generic argument.
                return Expression.Call(node.Method.DeclaringType, node.Method.Name, [argsSkip[0].Type.GetGenericArguments()[0]], argsSkip);
            case "OrderBy":
            case "OrderByDescending":
            case "ThenBy":
            case "ThenByDescending":
                var argsOrderBy = node.Arguments.ToArray();
                argsOrderBy[0] = Visit(node.Arguments[0]);
                return Expression.Call(node.Method.DeclaringType,
                                       node.Method.Name, [argsOrderBy[0].Type.GetGenericArguments()[0], ((UnaryExpression)node.Arguments[1]).Operand.Type.GenericTypeArguments[1]], argsOrderBy);
            default:
                return base.VisitMethodCall(node);
        }
    }

    protected override Expression VisitExtension(Expression node)
    {
        if (node is not QueryRootExpression)
        {
            return base.VisitExtension(node);
        }

        if (node is QueryRootExpression root && !IsEntityQueryable(root))
        {
            return base.VisitExtension(node);
        }

        return VisitModifiedQueryable(node);
    }

    protected override Expression VisitMember(MemberExpression node)
    {
        if (!IsEntityQueryable(node))
        {
            return base.VisitMember(node);
        }

        return VisitModifiedQueryable(node);
    }

    private Expression VisitModifiedQueryable(Expression node)
    {
        _modified = true;
        var queryable = _source.Provider.CreateQuery<TEntity>(node);
        // The node is wrapped in a query only so the modifier can take it; the result's Expression
        // is spliced back into the tree.
        return _modifyRootQuery(queryable).Expression;
    }

    private bool IsEntityQueryable(Expression expression)
    {
        return expression.Type.IsAssignableTo(typeof(IQueryable<TEntity>));
    }
}
