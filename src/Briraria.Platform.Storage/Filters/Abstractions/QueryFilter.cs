using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Базовый класс для определения объекта с параметрами фильтра к запроса.</summary>
public abstract class QueryFilter
{
    /// <summary>Дополнительное выражение (обёртка над выбранной абстракцией), которое составляется через И с остальными правилами фильтрации.</summary>
    [Obsolete("В следующих версиях несколько изменится подход, но, вероятно, поддержка кастомных лямбда-выражений останется.")]
    public LambdaExpression? ExtraBaseExpression { get; set; }
}

/// <summary>Базовый класс для определения объекта с параметрами фильтра к запроса для сущности <typeparamref name="TEntity"/>.</summary>
public abstract class QueryFilter<TEntity>: QueryFilter
{
    /// <summary>Дополнительное выражение (обёртка над выбранной абстракцией), которое составляется через И с остальными правилами фильтрации.</summary>
    [Obsolete("В следующих версиях несколько изменится подход, но, вероятно, поддержка кастомных лямбда-выражений останется.")]
    public Expression<Func<TEntity, bool>>? ExtraExpression
    {
        // A null ExtraBaseExpression casts to null here. A lambda of another delegate type stored
        // through the base property makes this getter throw InvalidCastException.
        get => (Expression<Func<TEntity, bool>>)ExtraBaseExpression!;
        // Both properties share the single base field, so setting either replaces the other.
        set => ExtraBaseExpression = value;
    }
}
