/*
 * Operations on a collection member. Any, All and None each take a nested TFilter and are tagged
 * with their OperationType. Count takes a CountOperationSet over the same filter type.
 */
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class CollectionOperationSet<TFilter> : Abstractions.CollectionOperationSet
    where TFilter : QueryFilter
{
    [OperationType(OperationType.Any)]
    public TFilter Any { get; set; }

    [OperationType(OperationType.All)]
    public TFilter All { get; set; }

    [OperationType(OperationType.None)]
    public TFilter None { get; set; }

    [OperationType(OperationType.Count)]
    public CountOperationSet<TFilter> Count { get; set; }
}
