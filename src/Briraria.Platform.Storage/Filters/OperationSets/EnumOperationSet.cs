/*
 * Filter operations for an enum member. Equal and NotEqual take a nullable enum value, In and
 * NotIn take lists of plain values, and HasFlag takes one non-nullable value. Each property is
 * tagged with its OperationType. The class implements the equality interface over TEnum? and the
 * in interface over TEnum.
 */
using System;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class EnumOperationSet<TEnum> : SimpleOperationSet, IEqualityOperationSet<TEnum?>, IInOperationSet<TEnum>
    where TEnum : struct, Enum
{
    [OperationType(OperationType.Equal)]
    public ComparisonTargetSet<TEnum?> Equal { get; set; }

    [OperationType(OperationType.NotEqual)]
    public ComparisonTargetSet<TEnum?> NotEqual { get; set; }

    [OperationType(OperationType.In)]
    public ComparisonTargetSetList<TEnum> In { get; set; }

    [OperationType(OperationType.NotIn)]
    public ComparisonTargetSetList<TEnum> NotIn { get; set; }

    /// <summary>
    /// Because the wrapper type is non-nullable, reading Value throws if ObjectValue is null.
    /// </summary>
    [OperationType(OperationType.HasFlag)]
    public ComparisonTargetSet<TEnum> HasFlag { get; set; }
}
