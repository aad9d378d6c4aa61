namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>
/// Атрибут для указания, что свойство, к которому он применяется, 
/// указывает на навигационную связь.
/// </summary>
/// <param name="targetType">Тип целевой сущности.</param>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class NavigationPropertyAttribute(Type targetType) : Attribute
{
    /// <summary>
    /// Тип целевой сущности.
    /// </summary>
    public Type TargetType { get; private set; } = targetType;
}
