using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Набор операций равенства, по размеру и вхождения в массив значений.</summary>
public class GreaterLessInOperationSet<TNullable, ArrayItem>: GreaterLessOperationSet<TNullable>, IInOperationSet<ArrayItem>
{
    /// <summary>Сравнение с одним из массива значений.</summary>
    [OperationType(OperationType.In)]
    public ComparisonTargetSetList<ArrayItem>? In { get; set; }
    
    /// <summary>Сравнение с отличных от любого значения из массива.</summary>
    [OperationType(OperationType.NotIn)]
    public ComparisonTargetSetList<ArrayItem>? NotIn { get; set; }
}
