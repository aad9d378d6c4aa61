/*
 * Adds ordering operators that put null keys first or last whatever the key's sort direction. Each
 * operator first sorts on a boolean null test built from the key selector and then on the key
 * itself, so for ascending keys 3, null, 1 the nulls-last form gives 1, 3, null. The ThenBy
 * variants add both steps after an existing ordering, so earlier keys still decide first and the
 * null test only splits their ties.
 */
using System.Linq;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.EntityFrameworkCore;

public static class NullOrderingExtensions
{
    public static IOrderedQueryable<T> OrderByNullsLast<T, TKey>(this IQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        var nullCheckExpression = CreateNullsLastExpression(keySelector);
        return source.OrderBy(nullCheckExpression).ThenBy(keySelector);
    }

    public static IOrderedQueryable<T> OrderByNullsFirst<T, TKey>(this IQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        var nullCheckExpression = CreateNullsFirstExpression(keySelector);
        return source.OrderBy(nullCheckExpression).ThenBy(keySelector);
    }

    public static IOrderedQueryable<T> OrderByDescendingNullsLast<T, TKey>(this IQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        // The null test is sorted ascending in every operator, since false sorts before true; only
        // the key's direction changes, so descending keys 3, null, 1 with nulls last give 3, 1,
        // null.
        var nullCheckExpression = CreateNullsLastExpression(keySelector);
        return source.OrderBy(nullCheckExpression).ThenByDescending(keySelector);
    }

    public static IOrderedQueryable<T> OrderByDescendingNullsFirst<T, TKey>(this IQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        var nullCheckExpression = CreateNullsFirstExpression(keySelector);
        return source.OrderBy(nullCheckExpression).ThenByDescending(keySelector);
    }

    public static IOrderedQueryable<T> ThenByNullsFirst<T, TKey>(this IOrderedQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        var nullCheckExpression = CreateNullsFirstExpression(keySelector);
        // Both steps use ThenBy, so the source's earlier ordering is kept rather than replaced.
        return source.ThenBy(nullCheckExpression).ThenBy(keySelector);
    }

    public static IOrderedQueryable<T> ThenByNullsLast<T, TKey>(this IOrderedQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        var nullCheckExpression = CreateNullsLastExpression(keySelector);
        return source.ThenBy(nullCheckExpression).ThenBy(keySelector);
    }

    public static IOrderedQueryable<T> ThenByDescendingNullsFirst<T, TKey>(this IOrderedQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        var nullCheckExpression = CreateNullsFirstExpression(keySelector);
        return source.ThenBy(nullCheckExpression).ThenByDescending(keySelector);
    }

    public static IOrderedQueryable<T> ThenByDescendingNullsLast<T, TKey>(this IOrderedQueryable<T> source,
        Expression<System.Func<T, TKey>> keySelector)
    {
        var nullCheckExpression = CreateNullsLastExpression(keySelector);
        return source.ThenBy(nullCheckExpression).ThenByDescending(keySelector);
    }

    private static Expression<System.Func<T, bool>> CreateNullsFirstExpression<T, TKey>(
        Expression<System.Func<T, TKey>> keySelector)
    {
        // The new lambda reuses the selector's own parameter because the body refers to that
        // parameter object; a fresh parameter would leave it unbound.
        var parameter = keySelector.Parameters[0];
        // Boxing the key to object lets it be compared with a null constant even when TKey is a
        // non-nullable value type; such keys are never null, so the test is then constant and only
        // the key ordering matters. Non-null keys yield true here and sort after the null rows,
        // which yield false.
        var nullCheckExpression = Expression.NotEqual(Expression.Convert(keySelector.Body, typeof(object)),
            Expression.Constant(null));
        return Expression.Lambda<System.Func<T, bool>>(nullCheckExpression, parameter);
    }

    private static Expression<System.Func<T, bool>> CreateNullsLastExpression<T, TKey>(
        Expression<System.Func<T, TKey>> keySelector)
    {
        var parameter = keySelector.Parameters[0];
        // Null keys yield true here and so sort after every non-null key.
        var nullCheckExpression = Expression.Equal(Expression.Convert(keySelector.Body, typeof(object)),
            Expression.Constant(null));
        return Expression.Lambda<System.Func<T, bool>>(nullCheckExpression, parameter);
    }
}
