/*
 * Inherits range and in operations over long and adds a FullText operation taking a
 * FullTextTargetSet.
 */
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class LongOperationSet : GreaterLessInOperationSet<long?, long>
{
    [OperationType(OperationType.FullText)]
    public FullTextTargetSet FullText { get; set; }
}
