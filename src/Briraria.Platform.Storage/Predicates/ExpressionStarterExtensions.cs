using LinqKit;
using System;
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Predicates;

/// <summary>
/// Методы расширения для ExpressionStarter.
/// </summary>
public static class ExpressionStarterExtensions
{
    /// <summary>
    /// Создает лямбда-выражение из выражения.
    /// Например, получается такое: objects.Where(x => x.Property > 0 && x.Property < 100)
    /// где это выражение Property > 0 && Property < 100 построено с помощью предиката на основе предиката
    /// </summary>
    /// <see cref="PredicateExpressionExtensions.ApplyToExpression{T, TPredicateInput}(System.Linq.Expressions.Expression{System.Func{T, TPredicateInput}}, System.Linq.Expressions.Expression{System.Func{TPredicateInput, bool}})"/>
    /// <typeparam name="T">Тип сущности, для которой строится предикат.</typeparam>
    /// <typeparam name="TPredicateInput">Тип свойства сущности, на которую будет применен предикат.</typeparam>
    /// <param name="expressionStarter">Исходная точка для создания предикатов.</param>
    /// <param name="getPropertyOrExpression">Экспрессия, при выполнении которой будет получено свойство сущности, на которое будет применен предикат. Например, x => x.Property.</param>
    /// <param name="predicate">Предикат, основанный на типе свойства. Например, x => x > 0 && x < 100.</param> 
    public static Expression<Func<T, bool>> CreatePredicate<T, TPredicateInput>(this ExpressionStarter<T> expressionStarter,
       Expression<Func<T, TPredicateInput>> getPropertyOrExpression,
       Expression<Func<TPredicateInput, bool>> predicate)
    {
        return getPropertyOrExpression.ApplyToExpression(predicate);
    }

    /// <summary>
    /// Добавляет ограничение конъюнкцией к построенной ранее последовательности предикатов.
    /// </summary>
    /// <see cref="CreatePredicate{T, TPredicateInput}(ExpressionStarter{T}, Expression{Func{T, TPredicateInput}}, Expression{Func{TPredicateInput, bool}})"/>
    /// <typeparam name="T">Тип сущности, для которой строится предикат.</typeparam>
    /// <typeparam name="TPredicateInput">Тип свойства сущности, на которую будет применен предикат.</typeparam>
    /// <param name="expressionStarter">Исходная точка для создания предикатов.</param>
    /// <param name="getPropertyOrExpression">Экспрессия, при выполнении которой будет получено свойство сущности, на которое будет применен предикат. Например, x => x.Property.</param>
    /// <param name="predicate">Предикат, основанный на типе свойства. Например, x => x > 0 && x < 100.</param> 
    public static Expression<Func<T, bool>> And<T, TPredicateInput>(this ExpressionStarter<T> expressionStarter,
        Expression<Func<T, TPredicateInput>> getPropertyOrExpression,
        Expression<Func<TPredicateInput, bool>> predicate)
    {
        return expressionStarter.And(expressionStarter.CreatePredicate(getPropertyOrExpression, predicate));
    }

    /// <summary>
    /// Добавляет ограничение дизъюнкцией к построенной ранее последовательности предикатов.
    /// </summary>
    /// <typeparam name="T">Тип сущности, для которой строится предикат.</typeparam>
    /// <typeparam name="TPredicateInput">Тип свойства сущности, на которую будет применен предикат.</typeparam>
    /// <param name="expressionStarter">Исходная точка для создания предикатов.</param>
    /// <param name="getPropertyOrExpression">Экспрессия, при выполнении которой будет получено свойство сущности, на которое будет применен предикат. Например, x => x.Property.</param>
    /// <param name="predicate">Предикат, основанный на типе свойства. Например, x => x > 0 && x < 100.</param>
    public static Expression<Func<T, bool>> Or<T, TPredicateInput>(this ExpressionStarter<T> expressionStarter,
        Expression<Func<T, TPredicateInput>> getPropertyOrExpression,
        Expression<Func<TPredicateInput, bool>> predicate)
    {
        return expressionStarter.Or(expressionStarter.CreatePredicate(getPropertyOrExpression, predicate));
    }
}
