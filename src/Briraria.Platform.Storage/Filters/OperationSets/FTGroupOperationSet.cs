/*
 * Operation set with only a FullText operation, carrying a FullTextTargetSet.
 */
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class FTGroupOperationSet : SimpleOperationSet
{
    [OperationType(OperationType.FullText)]
    public FullTextTargetSet FullText { get; set; }
}
