using Briraria.Platform.Storage.Attributes;

namespace Briraria.Platform.Storage.Filters.Attributes;

/// <summary>
/// Names the primary key properties of a filter's entity and the static method
/// <c>LambdaExpression M(IDbContext, IEnumerable&lt;IKeyRecord&gt;)</c> that selects the entities of a key list.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class PrimaryKeyAttribute(Type dbContextType, string methodName, Type declaringType, params string[] keyProperties)
    : Attribute, IMethodInfoAndDbContextAttribute
{
    public string[] KeyProperties { get; } = keyProperties;

    public Type DeclaringType { get; } = declaringType;

    /// <summary>
    /// The method is resolved by this name on DeclaringType, together with DbContextType, and must
    /// be static with the signature given above.
    /// </summary>
    public string MethodName { get; } = methodName;

    public Type DbContextType { get; } = dbContextType;
}
