using Briraria.Platform.Storage.Filters.Attributes;

namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>Набор операций для отношений "один к одному".</summary>
public class XToOneOperationSet: BaseOperationSet, IIsNullOperation
{
    /// <summary>Будет ли для этого свойства выведено условие на проверку на null.</summary>
    [OperationType(OperationType.IsNull)]
    public bool? IsNull { get; set; }
}
