/*
 * Describes a database object in the Entity Framework Core convention model. It is annotatable,
 * belongs to an IConventionModel and reports the ConfigurationSource that set it. Its Builder and
 * the builder's Metadata point at each other, and each builder setter returns a builder, so name,
 * object-type and dialect-scope calls can be chained.
 */
using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.Metadata;

public interface IConventionDatabaseObject : Microsoft.EntityFrameworkCore.Metadata.IConventionAnnotatable, Microsoft.EntityFrameworkCore.Infrastructure.IReadOnlyAnnotatable, IDatabaseObject, Microsoft.EntityFrameworkCore.Infrastructure.IAnnotatable
{
    Microsoft.EntityFrameworkCore.Metadata.IConventionModel Model { get; }
    IConventionDatabaseObjectBuilder Builder { get; }
    Microsoft.EntityFrameworkCore.Metadata.ConfigurationSource GetConfigurationSource();
}

public interface IConventionDatabaseObjectBuilder : Microsoft.EntityFrameworkCore.Metadata.Builders.IConventionAnnotatableBuilder
{
    IConventionDatabaseObject Metadata { get; }
    IConventionDatabaseObjectBuilder HasName(string name);
    IConventionDatabaseObjectBuilder HasObjectType(HbmObjectType? objectType);
    IConventionDatabaseObjectBuilder HasDialectScope(DialectScope dialectScope);
}
