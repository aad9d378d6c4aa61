// Stand-in for the parts of Thinktecture.EntityFrameworkCore.Relational that this library names
// (the package is not served for EF Core 10). Written from the library's callers; it holds no own
// translations and hands every query on to the provider's own EF Core services.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Thinktecture.EntityFrameworkCore.Query;

/// <summary>Walks a SQL expression tree; override <see cref="VisitColumn"/> or <see cref="VisitTable"/> to look at its leaves.</summary>
public abstract class DefaultSqlExpressionVisitor : ExpressionVisitor
{
    protected override Expression VisitExtension(Expression node) => node switch
    {
        ColumnExpression column => VisitColumn(column),
        TableExpression table => VisitTable(table),
        _ => base.VisitExtension(node),
    };

    protected virtual Expression VisitColumn(ColumnExpression columnExpression) => columnExpression;

    protected virtual Expression VisitTable(TableExpression tableExpression) => tableExpression;
}

/// <summary>Lets window-function markers stay in the query (nothing in this library is kept from evaluation).</summary>
public class WindowFunctionEvaluatableExpressionFilterPlugin : IEvaluatableExpressionFilterPlugin
{
    public bool IsEvaluatableExpression(Expression expression) => true;
}
