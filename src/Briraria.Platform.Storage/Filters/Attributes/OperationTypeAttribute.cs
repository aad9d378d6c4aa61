namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>Атрибут фильтра с указанием операции.</summary>
/// <param name="operationType">Тип операции для поля фильтра.</param>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
public class OperationTypeAttribute(OperationType operationType) : Attribute
{
    /// <summary>Тип операции для поля фильтра.</summary>
    public OperationType OperationType { get; private set; } = operationType;
}
