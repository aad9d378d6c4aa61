// Stand-in for the extension methods of Thinktecture.EntityFrameworkCore that this library calls.
using System.Linq.Expressions;
using Briraria.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;

namespace Thinktecture;

public static class ThinktectureExtensions
{
    /// <summary>Translates the relational methods of its own; this library calls none, so the visitor goes on (null).</summary>
    public static Expression? TranslateRelationalMethods(this RelationalQueryableMethodTranslatingExpressionVisitor visitor,
        MethodCallExpression methodCallExpression) => null;

    /// <summary>
    /// Translates a SelectMany through <paramref name="visit"/> with <paramref name="isSelectMany"/> set while it runs,
    /// so that the subquery visitors know they are inside it; null for any other method or when already inside.
    /// </summary>
    public static Expression? VisitSelectMany(this QueryableMethodTranslatingExpressionVisitor visitor,
        MethodCallExpression methodCallExpression, Func<MethodCallExpression, Expression> visit, ref bool isSelectMany)
    {
        if (isSelectMany || methodCallExpression.Method.DeclaringType != typeof(Queryable)
            || methodCallExpression.Method.Name != nameof(Queryable.SelectMany))
            return null;

        isSelectMany = true;
        try
        {
            return visit(methodCallExpression);
        }
        finally
        {
            isSelectMany = false;
        }
    }

    /// <summary>The entity type of a CLR type or of an interface that the entity implements.</summary>
    public static IEntityType GetEntityType(this DbContext context, Type type) =>
        context.Model.FindEntityTypeEx(type) ?? throw new ArgumentException($"The type '{type}' is not part of the model.", nameof(type));
}
