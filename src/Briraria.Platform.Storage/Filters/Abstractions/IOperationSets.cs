/*
 * Declares filter operation groups whose properties each carry an OperationType attribute that
 * ties the property to one operation: equal and not equal, a nullable null test, the four ordering
 * comparisons, and In and NotIn. The equality and ordering groups hold single ComparisonTargetSet
 * values of TNullable, while In and NotIn hold ComparisonTargetSetList values of TItem.
 */
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.Abstractions;
public interface IEqualityOperationSet<TNullable>
{
    [OperationType(OperationType.Equal)]
    ComparisonTargetSet<TNullable> Equal { get; set; }

    [OperationType(OperationType.NotEqual)]
    ComparisonTargetSet<TNullable> NotEqual { get; set; }
}

public interface IIsNullOperation
{
    [OperationType(OperationType.IsNull)]
    bool? IsNull { get; set; }
}

public interface IGreaterLessOperationSet<TNullable> 
{
    [OperationType(OperationType.Greater)]
    ComparisonTargetSet<TNullable> Greater { get; set; }
    
    [OperationType(OperationType.Less)]
    ComparisonTargetSet<TNullable> Less { get; set; }

    [OperationType(OperationType.GreaterOrEqual)]
    ComparisonTargetSet<TNullable> GreaterOrEqual { get; set; }

    [OperationType(OperationType.LessOrEqual)]
    ComparisonTargetSet<TNullable> LessOrEqual { get; set; }
}

public interface IInOperationSet<TItem>
{
    [OperationType(OperationType.In)]
    ComparisonTargetSetList<TItem> In { get; set; }

    [OperationType(OperationType.NotIn)]
    ComparisonTargetSetList<TItem> NotIn { get; set; }
}
