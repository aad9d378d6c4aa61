/*
 * Public fluent wrapper over a DatabaseObject's internal builder. Each Has method forwards to
 * InternalDatabaseObjectBuilder, which writes through the object's Set methods, and returns this
 * for chaining. The internal builder is also exposed through IInfrastructure.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.Metadata;

public class DatabaseObjectBuilder : IInfrastructure<IConventionDatabaseObjectBuilder>
{
    public DatabaseObjectBuilder(IMutableDatabaseObject databaseObject)
    {
        // The argument must be a DatabaseObject. Its builder is captured once here, so later
        // removal does not reach this wrapper.
        Builder = ((DatabaseObject)databaseObject).Builder;
    }

    protected virtual InternalDatabaseObjectBuilder Builder { get; }

    public virtual IMutableDatabaseObject Metadata
        => Builder.Metadata;

    IConventionDatabaseObjectBuilder IInfrastructure<IConventionDatabaseObjectBuilder>.Instance
        => Builder;

    public virtual DatabaseObjectBuilder HasName(string name)
    {
        Builder.HasName(name);
        return this;
    }

    public virtual DatabaseObjectBuilder HasObjectType(HbmObjectType? objectType)
    {
        Builder.HasObjectType(objectType);
        return this;
    }

    public virtual DatabaseObjectBuilder HasDialectScope(DialectScope dialectScope)
    {
        Builder.HasDialectScope(dialectScope);
        return this;
    }
}
