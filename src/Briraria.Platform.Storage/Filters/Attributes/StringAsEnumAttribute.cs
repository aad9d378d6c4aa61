namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>Атрибут для строковых свойств, указывающих на значения перечисления
/// <param name="type">Перечисляемый тип.</param></summary>
[AttributeUsage(AttributeTargets.Property)]
public class StringAsEnumAttribute(Type type) : Attribute
{
    /// <summary>Перечисляемый тип.</summary>
    public Type EnumType { get; } = type;
}
