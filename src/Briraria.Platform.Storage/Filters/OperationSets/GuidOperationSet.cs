/*
 * Filter operations for a Guid member. Equal and NotEqual take a nullable Guid, and In and NotIn
 * take lists of plain Guid values. Each is tagged with its OperationType to satisfy the equality
 * and in interfaces.
 */
using System;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class GuidOperationSet : SimpleOperationSet, IEqualityOperationSet<Guid?>, IInOperationSet<Guid>
{
    [OperationType(OperationType.Equal)]
    public ComparisonTargetSet<Guid?> Equal { get; set; }

    [OperationType(OperationType.NotEqual)]
    public ComparisonTargetSet<Guid?> NotEqual { get; set; }

    [OperationType(OperationType.In)]
    public ComparisonTargetSetList<Guid> In { get; set; }

    [OperationType(OperationType.NotIn)]
    public ComparisonTargetSetList<Guid> NotIn { get; set; }
}
