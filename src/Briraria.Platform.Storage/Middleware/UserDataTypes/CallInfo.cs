/*
 * Records the owner type through which an entity was loaded as a link; a null owner means the
 * entity was loaded directly.
 */
namespace Briraria.Platform.Storage.Middleware.UserDataTypes;

public class CallInfo
{
    public Type LinkOwnerType { get; }

    public bool IsLoadedAsLinked => LinkOwnerType != null;
    public CallInfo(Type linkOwnerType)
    {
        LinkOwnerType = linkOwnerType;
    }

    /// <summary>
    /// True for the owner type itself or any base class or interface of it; for example, an owner
    /// of Dog matches Animal.
    /// </summary>
    public bool OwnersIsType(Type type) =>
        LinkOwnerType != null && (type == LinkOwnerType || type.IsAssignableFrom(LinkOwnerType));

    public bool OwnersIsType<T>() => OwnersIsType(typeof(T));
}
