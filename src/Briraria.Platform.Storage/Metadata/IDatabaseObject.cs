using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.Metadata;

public interface IDatabaseObject : IAnnotatable
{
    /// <summary>
    /// The name of the object in the model
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Nullable, so code reading this must handle an object that has no object type.
    /// </summary>
    HbmObjectType? ObjectType { get; }

    public IModel Model { get; }

    IEnumerable<DialectScope> DialectScopes { get; }
}
