/*
 * Count operation holding a Matches filter of TFilter, returned as the overridden BaseFilter.
 */
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class CountOperationSet<TFilter> : Abstractions.CountOperationSet
    where TFilter : QueryFilter
{
    public TFilter Matches { get; set; }

    public override QueryFilter BaseFilter => Matches;
}
