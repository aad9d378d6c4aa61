/*
 * Adds IsNull and IsNullOrEmpty operations to StringOperationSet. IsNull is marked Obsolete in
 * favour of isNullOrEmpty, so any reference to it raises an obsolete warning.
 */
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class NullableStringOperationSet : StringOperationSet, IIsNullOperation
{
    [OperationType(OperationType.IsNull)]
    [System.Obsolete("Use isNullOrEmpty")]
    public bool? IsNull { get; set; }

    [OperationType(OperationType.IsNullOrEmpty)]
    public bool? IsNullOrEmpty { get; set; }
}
