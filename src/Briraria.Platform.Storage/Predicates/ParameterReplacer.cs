using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.Predicates;

/// <summary>
/// Утилита для замены входного параметра выражения.
/// </summary>
public static class ParameterReplacer
{
    /// <summary>
    /// Получения информации о методе <see cref="ReplaceParameterRaw(Expression, ParameterExpression, Expression)"/>
    /// </summary>
    /// <returns>Информация о методе <see cref="ReplaceParameterRaw(Expression, ParameterExpression, Expression)"/></returns>
    public static MethodInfo GetReplaceParameterRawExpressionMethod()
    {
        return typeof(ParameterReplacer)
            .GetMethod(nameof(ReplaceParameterRaw), [typeof(Expression), typeof(ParameterExpression), typeof(Expression)])!;
    }

    /// <summary>
    /// Заменить входной параметр выражения.
    /// Например, такое выражение: x => x.Property != null
    /// После замены параметра на Collection.Where(s.Amount > 0) получится перепись: 
    /// Collection.Where(s.Amount > 0).Property != null
    /// </summary>
    /// <typeparam name="T">Тип элемента коллекции</typeparam>
    /// <param name="expression">Выражение, в котором необходимо произвести замену входного параметра.</param>
    /// <param name="sourceParameter">Входной параметр.</param>
    /// <param name="replaceWith">Выражение, на которое нужно заменить входной параметр.</param>
    /// <returns>Выражение с заменённым входным параметром.</returns>
    public static Expression<T> ReplaceParameter<T>(this Expression<T> expression, ParameterExpression sourceParameter, Expression replaceWith)
    {
        return new ParameterReplacerVisitor<T>(sourceParameter, replaceWith)
            .VisitLambdaAndCast(expression);
    }

    /// <summary>
    /// Заменить входной параметр выражения.
    /// Например, такое выражение: x => x.Property != null
    /// Без касты к lambda-выражению и т.д. 
    /// После замены параметра на Collection.Where(s.Amount > 0) получится перепись: 
    /// Collection.Where(s.Amount > 0).Property != null
    /// </summary>
    /// <param name="expression">Выражение, в котором необходимо произвести замену входного параметра.</param>
    /// <param name="sourceParameter">Входной параметр.</param>
    /// <param name="replaceWith">Выражение, на которое нужно заменить входной параметр.</param>
    /// <returns>Выражение с заменённым входным параметром.</returns>
    public static Expression ReplaceParameterRaw(this Expression expression, ParameterExpression sourceParameter, Expression replaceWith)
    {
        return new ParameterReplacerVisitorRaw(sourceParameter, replaceWith)
            .VisitLambdaAndCast(expression);
    }

    private class ParameterReplacerVisitor<T> : ExpressionVisitor
    {
        private readonly ParameterExpression _sourceParameter;
        private readonly Expression _replaceWith;

        public ParameterReplacerVisitor(ParameterExpression sourceParameter, Expression replaceWith)
        {
            _sourceParameter = sourceParameter;
            _replaceWith = replaceWith;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            return node == _sourceParameter
                ? Visit(_replaceWith)
                : base.VisitParameter(node);
        }

        public Expression<T> VisitLambdaAndCast(Expression<T> root)
        {
            return (Expression<T>)VisitLambda(root);
        }
    }

    private class ParameterReplacerVisitorRaw : ExpressionVisitor
    {
        private readonly ParameterExpression _sourceParameter;
        private readonly Expression _replaceWith;

        public ParameterReplacerVisitorRaw(ParameterExpression sourceParameter, Expression replaceWith)
        {
            _sourceParameter = sourceParameter;
            _replaceWith = replaceWith;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            return node == _sourceParameter
                ? Visit(_replaceWith)
                : base.VisitParameter(node);
        }

        public Expression VisitLambdaAndCast(Expression root)
        {
            return Visit(root);
        }
    }
}
