using EfInfrastructure = Microsoft.EntityFrameworkCore.Infrastructure;
using EfBuilders = Microsoft.EntityFrameworkCore.Metadata.Builders;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.Metadata;

/// <summary>
///     Provides an internal API for configuring a <see cref="DatabaseObject" /> in an mutable way.
/// </summary>
public class InternalDatabaseObjectBuilder :
    EfInfrastructure.AnnotatableBuilder<DatabaseObject, EfBuilders.IConventionModelBuilder>, IConventionDatabaseObjectBuilder
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="InternalDatabaseObjectBuilder" /> class.
    /// </summary>
    /// <param name="metadata"> The metadata being configured. </param>
    /// <param name="modelBuilder"> The internal model builder being used to configure the model. </param>
    public InternalDatabaseObjectBuilder(DatabaseObject metadata, EfBuilders.IConventionModelBuilder modelBuilder)
        : base(metadata, modelBuilder)
    {
    }

    /// <summary>
    /// Explicit implementation exposes the typed Metadata from AnnotatableBuilder through the
    /// convention interface.
    /// </summary>
    IConventionDatabaseObject IConventionDatabaseObjectBuilder.Metadata
        => Metadata;

    /// <summary>
    ///     Configures the database object name.
    /// </summary>
    /// <returns> The same builder instance. </returns>
    public IConventionDatabaseObjectBuilder? HasName(string name)
    {
        // Sets the value without any configuration source check and returns this, never null
        // despite the nullable return type.
        Metadata.SetName(name);
        return this;
    }

    public IConventionDatabaseObjectBuilder? HasObjectType(HbmObjectType? objectType)
    {
        Metadata.SetObjectType(objectType);
        return this;
    }

    /// <summary>
    /// Stores the given scope as is; a null argument is passed straight on to the metadata.
    /// </summary>
    public IConventionDatabaseObjectBuilder? HasDialectScope(DialectScope dialectScope)
    {
        Metadata.SetDialectScope(dialectScope);
        return this;
    }
}
