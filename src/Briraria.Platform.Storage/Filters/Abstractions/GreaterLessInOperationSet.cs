using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Набор операций равенства, по размеру и вхождения в массив значений.</summary>
public class GreaterLessInOperationSet<TNullable, TItem>: GreaterLessOperationSet<TNullable>, IInOperationSet<TItem>
{
    /// <summary>Сравнение с одним из массива значений.</summary>
    [OperationType(OperationType.In)]
    public ComparisonTargetSetList<TItem>? In { get; set; }
    
    /// <summary>Сравнение с отличных от любого значения из массива.</summary>
    [OperationType(OperationType.NotIn)]
    public ComparisonTargetSetList<TItem>? NotIn { get; set; }
}
