/*
 * Builds an IFilterPredicate holding the filter and its sections.
 */
using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Features.CustomFilterByEntity;

interface IPredicateBuilder
{
    IFilterPredicate Build();
}
