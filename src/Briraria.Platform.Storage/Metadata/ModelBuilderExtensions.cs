/*
 * Returns a fluent builder for the named database object. An absent object is added with an
 * Explicit source; an existing one has its source raised toward Explicit. Repeated calls therefore
 * reuse one object.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.Metadata;

public static class ModelBuilderExtensions
{
    public static DatabaseObjectBuilder HasDatabaseObject(this ModelBuilder modelBuilder, string name)
    {
        var databaseObject = modelBuilder.Model.FindDatabaseObject(name);

        // Look up first, since adding a duplicate name throws.
        if (databaseObject == null)
        {
            databaseObject = modelBuilder.Model.AddDatabaseObject(name);
        }
        else
        {
            ((DatabaseObject)databaseObject).UpdateConfigurationSource(ConfigurationSource.Explicit);
        }

        return new DatabaseObjectBuilder(databaseObject);
    }
}
