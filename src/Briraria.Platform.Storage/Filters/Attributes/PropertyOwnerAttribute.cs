namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>
/// Names the entity type that owns the property of the same name as the filter property.
/// </summary>
/// <param name="ownerType">The entity type (or interface) that declares the property.</param>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class PropertyOwnerAttribute(Type ownerType) : Attribute
{
    /// <summary>
    /// The owner is matched by name, so it must declare a property named exactly like the filter
    /// property.
    /// </summary>
    public Type OwnerType { get; } = ownerType;
}
