using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Набор целей для сравнения.</summary>
public abstract class ComparisonTargetSet
{
    /// <summary>Создает выражение (например, для предиката LINQ).</summary>
    public abstract Expression CreateExpression(Expression member, IServiceProvider serviceProvider);

    /// <summary>Значение для сравнения.</summary>
    public object? ObjectValue { get; set; }

    /// <summary>Макрос для сравнения.</summary>
    public string? Macro { get; set; }

    /// <summary>Свойство для сравнения.</summary>
    public string? Property { get; set; }
}
