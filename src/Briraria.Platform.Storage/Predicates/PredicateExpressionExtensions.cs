/*
 * Turns a predicate on a selected value into a predicate on the source object. The selector's body
 * is spliced in place of the predicate's value parameter, giving one lambda over the selector's
 * own parameter that a LINQ provider can translate. The second overload also passes the
 * predicate's first parameter and the selector's parameter to ReplaceParameterRaw first, so both
 * refer to the same source.
 */
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Predicates;

public static class PredicateExpressionExtensions
{
    public static Expression<Func<T, bool>> ApplyToExpression<T, TPredicateInput>(this Expression<Func<T, TPredicateInput>> getPropertyOrExpression,
        Expression<Func<TPredicateInput, bool>> predicate)
    {
        // Example: x => x.Name with s => s.Length > 3 gives x => x.Name.Length > 3.
        var parameter = getPropertyOrExpression.Parameters[0];
        var body = getPropertyOrExpression.Body;

        return Expression.Lambda<Func<T, bool>>(
            ParameterReplacer.ReplaceParameter<Func<T, bool>>(
                Expression.Lambda<Func<T, bool>>(predicate.Body, parameter),
                predicate.Parameters[0],
                body)
            .Body, parameter);
    }

    public static Expression<Func<T, bool>> ApplyToExpression<T, TPredicateInput>(this Expression<Func<T, TPredicateInput>> getPropertyOrExpression,
        Expression<Func<T, TPredicateInput, bool>> predicate)
    {
        var parameter = getPropertyOrExpression.Parameters[0];
        var body = getPropertyOrExpression.Body;

        return Expression.Lambda<Func<T, bool>>(
            ParameterReplacer.ReplaceParameter<Func<T, bool>>(
                Expression.Lambda<Func<T, bool>>(predicate.Body.ReplaceParameterRaw(predicate.Parameters[0], parameter), parameter),
                predicate.Parameters[1],
                body)
            .Body, parameter);
    }
}
