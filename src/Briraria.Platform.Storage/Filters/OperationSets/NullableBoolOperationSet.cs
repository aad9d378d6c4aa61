/*
 * Adds a nullable IsNull operation to the inherited Equal and NotEqual, implementing
 * IIsNullOperation.
 */
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class NullableBoolOperationSet : BoolOperationSet, IIsNullOperation
{
    [OperationType(OperationType.IsNull)]
    public bool? IsNull { get; set; }
}
