/*
 * Turns a list of comparison targets into a LINQ NewArrayExpression.
 */
using System.Linq.Expressions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.Abstractions;
public interface IComparisonTargetSetList
{
    NewArrayExpression CreateArrayExpression();
}
