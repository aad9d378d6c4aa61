using Briraria.Platform.Storage.Attributes;

namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>
/// Атрибут для указания, что свойство, к которому он применяется, 
/// указывает на полиморфную навигационную связь.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PolymorphicAttribute : Attribute, IMethodInfoAndDbContextAttribute
{
    /// <inheritdoc/>
    public Type DeclaringType { get; }

    /// <inheritdoc/>
    public string? MethodName { get; }
    
    /// <inheritdoc/>
    public Type? DbContextType { get; }

    /// <inheritdoc/>
    public bool IsEmpty => DeclaringType == null;

    /// <inheritdoc/>
    public Type? RelationType { get; }

    /// <summary>Создаёт пустой экземпляр атрибута.</summary>
    public PolymorphicAttribute()
    {
    }

    /// <summary>Создаёт экземпляр атрибута.</summary>
    /// <param name="contextType">Тип контекста.</param>
    /// <param name="methodName">Имя метода для вычисления дискриминатора.</param>
    /// <param name="declaringType">Тип объявляющего метода.</param>
    public PolymorphicAttribute(Type? contextType, string? methodName, Type? declaringType)
    {
        DbContextType = contextType;
        MethodName = methodName;
        // A null declaringType is stored as is. IsEmpty then becomes true, as with the
        // parameterless constructor, even when contextType and methodName are set. IsEmpty depends
        // only on this property.
        DeclaringType = declaringType!;
    }

    /// <summary>Создаёт экземпляр атрибута с указанием типа отношения.</summary>
    /// <param name="contextType">Тип контекста.</param>
    /// <param name="methodName">Имя метода для вычисления дискриминатора.</param>
    /// <param name="declaringType">Тип объявляющего метода.</param>
    /// <param name="relationType">Тип отношения.</param>
    public PolymorphicAttribute(Type? contextType, string? methodName, Type? declaringType, Type relationType)
        : this(contextType, methodName, declaringType)
    {
        // RelationType is assigned only by this overload and stays null for the other
        // constructors.
        RelationType = relationType;
    }
}
