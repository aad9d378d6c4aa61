using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Набор операций равенства и по размеру.</summary>
public abstract class GreaterLessOperationSet<TNullable> : SimpleOperationSet, IGreaterLessOperationSet<TNullable>, IEqualityOperationSet<TNullable>
{
    /// <summary>Сравнение с определённым значением свойства через Equal.</summary>
    [OperationType(OperationType.Equal)]
    public ComparisonTargetSet<TNullable>? Equal { get; set; }

    /// <summary>Сравнение с определённым значением свойства через NotEqual.</summary>
    [OperationType(OperationType.NotEqual)]
    public ComparisonTargetSet<TNullable>? NotEqual { get; set; }

    /// <summary>Сравнение, больше ли свойство, чем определённое через Greater.</summary>
    [OperationType(OperationType.Greater)]
    public ComparisonTargetSet<TNullable>? Greater { get; set; }

    /// <summary>Сравнение, меньше ли свойство, чем определённое через Less.</summary>
    [OperationType(OperationType.Less)]
    public ComparisonTargetSet<TNullable>? Less { get; set; }

    /// <summary>Сравнение, больше или равна ли свойство, чем определённое через GreaterOrEqual.</summary>
    [OperationType(OperationType.GreaterOrEqual)]
    public ComparisonTargetSet<TNullable>? GreaterOrEqual { get; set; }

    /// <summary>Сравнение, меньше или равна ли свойство, чем определённое через LessOrEqual.</summary>
    [OperationType(OperationType.LessOrEqual)]
    public ComparisonTargetSet<TNullable>? LessOrEqual { get; set; }
}
