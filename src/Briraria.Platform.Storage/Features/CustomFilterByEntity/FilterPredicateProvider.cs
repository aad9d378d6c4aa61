/*
 * Holds the built filter predicates as a read-only list for internal use.
 */
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.Storage.Features.CustomFilterByEntity
{
    public class FilterPredicateProvider
    {
        internal IReadOnlyList<IFilterPredicate> FilterPredicates;

        internal FilterPredicateProvider(IEnumerable<IFilterPredicate> filterPredicates)
        {
            // ToList enumerates the builder's lazy Select here, so each predicate builder's Build
            // runs once.
            FilterPredicates = filterPredicates.ToList().AsReadOnly();
        }
    }
}
