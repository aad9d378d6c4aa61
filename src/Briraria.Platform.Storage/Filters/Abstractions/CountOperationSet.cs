namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Набор операций для свойства типа <see cref="int"/>. Используется, например, для Count.</summary>
public abstract class CountOperationSet: GreaterLessOperationSet<int>
{
    /// <summary>Ссылается на тип фильтра, которому должно соответствовать свойство типа CountOperationSet.</summary>
    public abstract QueryFilter BaseFilter { get; }
}
