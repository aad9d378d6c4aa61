/*
 * Exposes DatabaseObject's static helpers on EF Core model interfaces. They cast between the
 * mutable, convention and read-only views of the same model and of the same stored object. The
 * casts on objects succeed because DatabaseObject implements both object interfaces. Every add
 * records the Explicit source.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.Metadata;

public static class RelationalModelExtensions
{
    public static IEnumerable<IDatabaseObject> GetDatabaseObjects(this IModel model)
        => DatabaseObject.GetDatabaseObjects(model);

    /// <summary>
    /// The mutable model must also be an IModel; a missing name passes through the cast as null.
    /// </summary>
    public static IMutableDatabaseObject FindDatabaseObject(this IMutableModel model, string name)
        => (IMutableDatabaseObject)((IModel)model).FindDatabaseObject(name);
        
    public static IConventionDatabaseObject FindDatabaseObject(this IModel model, string name)
        => DatabaseObject.FindDatabaseObject(model, name);

    public static IMutableDatabaseObject AddDatabaseObject(this IMutableModel model, string name)
            => DatabaseObject.AddDatabaseObject(
                model, name,
                ConfigurationSource.Explicit);

    /// <summary>
    /// The convention model must also be an IMutableModel, or the cast throws.
    /// </summary>
    public static IConventionDatabaseObject AddDatabaseObject(this IConventionModel model, string name)
        => DatabaseObject.AddDatabaseObject(
            (IMutableModel)model, name, ConfigurationSource.Explicit);

    /// <summary>
    /// Returns null when no object has that name.
    /// </summary>
    public static IConventionDatabaseObject? RemoveDatabaseObject(this IConventionModel model, string name)
        => (IConventionDatabaseObject?)((IMutableModel)model).RemoveDatabaseObject(name);

    public static IMutableDatabaseObject? RemoveDatabaseObject(this IMutableModel model, string name)
        => DatabaseObject.RemoveDatabaseObject(model, name);
}
