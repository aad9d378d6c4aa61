/*
 * Extends EnumOperationSet with a nullable IsNull operation; T repeats the struct and Enum
 * constraint the base requires.
 */
using System;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

public class NullableEnumOperationSet<T> : EnumOperationSet<T>, IIsNullOperation
    where T: struct, Enum
{
    [OperationType(OperationType.IsNull)]
    public bool? IsNull { get; set; }
}
