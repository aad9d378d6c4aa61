using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.OperationSets;

/// <summary>
/// it's an equivalent in completeness with generalized EqualityOperationSet because this bool has less number of values than nullable bool
/// and because this type can't be null
/// </summary>
public class BoolOperationSet : SimpleOperationSet
{
    /// <summary>
    /// Targets are bool? even here; NullableBoolOperationSet inherits these properties unchanged.
    /// </summary>
    [OperationType(OperationType.Equal)]
    public ComparisonTargetSet<bool?> Equal { get; set; }

    [OperationType(OperationType.NotEqual)]
    public ComparisonTargetSet<bool?> NotEqual { get; set; }
}
