/*
 * Stores named database objects in an EF Core model under the annotation "DatabaseObjects", as a
 * SortedDictionary keyed by name. Each object carries an optional object type and per-provider
 * create and drop text. The static helpers add, find, remove and enumerate entries, creating the
 * dictionary on the first add. Each object owns an InternalDatabaseObjectBuilder, made in the
 * constructor from the model's convention builder; removal sets that builder to null.
 * DatabaseObjectBuilder and the model extensions reach objects only through these helpers.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.Storage.Metadata;

public class DatabaseObject : ConventionAnnotatable, IMutableDatabaseObject, IConventionDatabaseObject
{
    private ConfigurationSource _configurationSource;

    public DatabaseObject(
        string name,
        IMutableModel model, ConfigurationSource configurationSource)
    {
        Name = name;
        Model = model;
        _configurationSource = configurationSource;

        // The model must also be an IConventionModel, or this cast throws InvalidCastException.
        Builder = new InternalDatabaseObjectBuilder(this, ((IConventionModel)model).Builder);
    }

    /// <summary>
    /// Keyed by provider type, so each provider holds at most one scope and Values come out in key
    /// order.
    /// </summary>
    public virtual SortedDictionary<Briraria.Platform.Metadata.HbmProviderType, DialectScope> DialectScopes { get; } = new();

    public virtual InternalDatabaseObjectBuilder Builder { get; private set; }
    IConventionDatabaseObjectBuilder IConventionDatabaseObject.Builder 
        => Builder;

    public HbmObjectType? ObjectType { get; set; }

    /// <summary>
    /// Both explicit Model views cast the same stored model, so it must implement the read-only and
    /// convention interfaces too.
    /// </summary>
    IConventionModel IConventionDatabaseObject.Model
        => (IConventionModel)Model;

    public ConfigurationSource GetConfigurationSource()
        => _configurationSource;

    public string Name { get; set; }

    public virtual IMutableModel Model { get; }

    IModel IDatabaseObject.Model
        => (IModel)Model;

    IEnumerable<DialectScope> IDatabaseObject.DialectScopes
        => DialectScopes.Values;

    public static IEnumerable<DatabaseObject> GetDatabaseObjects(IModel model)
    {
        // The indexer gives null when the annotation is absent, so this returns an empty sequence
        // before the first add.
        var databaseObjects = ((SortedDictionary<string, DatabaseObject>)model["DatabaseObjects"])?.Values;
        return databaseObjects ?? Enumerable.Empty<DatabaseObject>();
    }

    public static DatabaseObject AddDatabaseObject(
        IMutableModel model,
        string name,
        ConfigurationSource configurationSource)
    {
        var databaseObject = new DatabaseObject(name, model, configurationSource);
        // SortedDictionary.Add throws ArgumentException on a duplicate name, so callers look the
        // name up first, as HasDatabaseObject does.
        GetOrCreateDatabaseObjects(model).Add(name, databaseObject);
        return databaseObject;
    }

    public static DatabaseObject RemoveDatabaseObject(IMutableModel model, string name)
    {
        if (model["DatabaseObjects"] is SortedDictionary<string, DatabaseObject> databaseObjects
            && databaseObjects.TryGetValue(name, out var databaseObject))
        {
            databaseObjects.Remove(name);
            // Detaches the removed object; a DatabaseObjectBuilder created from it afterwards
            // holds a null builder. An unknown name returns null.
            databaseObject.Builder = null;
            return databaseObject;
        }
        return null;
    }

    private static SortedDictionary<string, DatabaseObject> GetOrCreateDatabaseObjects(IMutableModel model)
            => (SortedDictionary<string, DatabaseObject>)(model["DatabaseObjects"]
                ?? (model["DatabaseObjects"] = new SortedDictionary<string, DatabaseObject>()));

    public static DatabaseObject FindDatabaseObject(IModel model, string name)
        => model["DatabaseObjects"] is SortedDictionary<string, DatabaseObject> databaseObjects
            && databaseObjects.TryGetValue(name, out var databaseObject)
                ? databaseObject
                : null;

    public virtual void UpdateConfigurationSource(ConfigurationSource configurationSource)
        => _configurationSource = configurationSource.Max(_configurationSource);

    public virtual string SetName(string name)
    {
        Name = name;
        return name;
    }

    public virtual HbmObjectType? SetObjectType(HbmObjectType? objectType)
    {
        ObjectType = objectType;
        return objectType;
    }

    public virtual DialectScope SetDialectScope(DialectScope dialectScope)
    {
        // For a provider already present, only the create and drop text are copied into the stored
        // scope. The argument is returned, not the stored instance.
        if (DialectScopes.TryGetValue(dialectScope.ProviderType, out var existingDialectScope))
        {
            existingDialectScope.CreateText = dialectScope.CreateText;
            existingDialectScope.DropText = dialectScope.DropText;
        }
        else
        {
            DialectScopes.Add(dialectScope.ProviderType, dialectScope);
        }

        return dialectScope;
    }
}
