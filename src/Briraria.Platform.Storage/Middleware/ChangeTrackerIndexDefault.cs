/*
 * Indexes EF Core change-tracker entries whose entity implements IKeyedEntity, in two maps keyed
 * by type. One map is keyed by each entity's main interface; the other is keyed by every interface
 * the entity implements except IKeyedEntity. FillChangeTrackerIndex walks all tracked entries and
 * adds each one, while AddEntryToIndex and UpdateEntryInIndex keep both maps in step for single
 * entries. Each stored item is a PlatformEntityEntry<T> built by reflection for its key type, so
 * the typed getters can cast it back, and an unknown type yields an empty sequence.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Platform.Storage.Middleware;

public class ChangeTrackerIndexDefault : IChangeTrackerIndex
{
    /// <summary>
    /// Main-interface map; its keys are what GetTrackedTypes reports, and its lists are what
    /// GetTrackedEntries flattens.
    /// </summary>
    private readonly Dictionary<Type, IList<PlatformEntityEntry>> _index = new();
    /// <summary>
    /// Per-interface map; one entity appears once under each of its interfaces, so it can sit under
    /// several keys.
    /// </summary>
    private readonly Dictionary<Type, IList<PlatformEntityEntry>> _indexIncludingBaseAndExtensions = new();

    public void FillChangeTrackerIndex(IDbContext db)
    {
        foreach (var entry in db.ChangeTracker.Entries())
        {
            AddEntryToIndex(entry);
        }
    }

    public void AddEntryToIndex(EntityEntry entry)
    {
        // Entries whose entity is not an IKeyedEntity are ignored and never reach either map.
        if (entry.Entity is not IKeyedEntity keyedEntity)
            return;

        var genericType = GetEntityKey(keyedEntity);
        // The wrapper's generic argument must match the key, because GetEntries<TEntity> casts
        // each stored item to PlatformEntityEntry<TEntity>.
        var brirariaEntry = (PlatformEntityEntry)Activator.CreateInstance(typeof(PlatformEntityEntry<>).MakeGenericType(genericType), entry);
        AddEntryToIndex(_index, genericType, brirariaEntry, entry);

        var interfaces = GetEntityKeys(keyedEntity);
        foreach (var interfaceType in interfaces)
        {
            // For the main interface the wrapper built above is reused; for any other interface a
            // wrapper typed for that interface is built.
            if (genericType == interfaceType)
                AddEntryToIndex(_indexIncludingBaseAndExtensions, interfaceType, brirariaEntry, entry);
            else
            {
                var brirariaInterfaceEntry = (PlatformEntityEntry)Activator.CreateInstance(typeof(PlatformEntityEntry<>).MakeGenericType(interfaceType), entry);
                AddEntryToIndex(_indexIncludingBaseAndExtensions, interfaceType, brirariaInterfaceEntry, entry);
            }
        }
    }

    protected virtual Type GetEntityKey(IKeyedEntity keyedEntity) => keyedEntity.GetMainInterface();

    /// <summary>
    /// Virtual so a subclass can change which interfaces an entity is indexed under; the default
    /// takes every interface of the runtime type.
    /// </summary>
    protected virtual IEnumerable<Type> GetEntityKeys(IKeyedEntity keyedEntity)
    {
        return keyedEntity.GetType().GetInterfaces()
            .Where(x => x != typeof(IKeyedEntity));
    }

    public void UpdateEntryInIndex(EntityEntry entry)
    {
        if (entry.Entity is not IKeyedEntity keyedEntity)
            return;

        var genericType = GetEntityKey(keyedEntity);
        var brirariaEntry = (PlatformEntityEntry)Activator.CreateInstance(typeof(PlatformEntityEntry<>).MakeGenericType(genericType), entry);
        UpdateEntryInIndex(_index, genericType, brirariaEntry, entry);

        var interfaces = GetEntityKeys(keyedEntity);
        foreach (var interfaceType in interfaces)
        {
            if (genericType == interfaceType)
                UpdateEntryInIndex(_indexIncludingBaseAndExtensions, interfaceType, brirariaEntry, entry);
            else
            {
                var brirariaInterfaceEntry = (PlatformEntityEntry)Activator.CreateInstance(typeof(PlatformEntityEntry<>).MakeGenericType(interfaceType), entry);
                UpdateEntryInIndex(_indexIncludingBaseAndExtensions, interfaceType, brirariaInterfaceEntry, entry);
            }
        }
    }

    /// <summary>
    /// Replaces each item that holds the same Entity as the given entry; if the key is absent or
    /// nothing matches, nothing is added.
    /// </summary>
    private static void UpdateEntryInIndex(Dictionary<Type, IList<PlatformEntityEntry>> index, Type key, PlatformEntityEntry brirariaEntry, EntityEntry entry)
    {
        if (index.TryGetValue(key, out var entitiesEntries))
        {
            for (int i = 0; i < entitiesEntries.Count; i++)
            {
                if (entitiesEntries[i].Entity == entry.Entity)
                {
                    entitiesEntries[i] = brirariaEntry;
                }
            }
        }
    }

    /// <summary>
    /// Adds only when no item already holds the same Entity, so calling Fill twice does not
    /// duplicate; a new key starts a one-item list.
    /// </summary>
    private static void AddEntryToIndex(Dictionary<Type, IList<PlatformEntityEntry>> index, Type key, PlatformEntityEntry brirariaEntry, EntityEntry entry)
    {
        if (index.TryGetValue(key, out var entitiesEntries))
        {
            if (entitiesEntries.All(x => x.Entity != entry.Entity))
                entitiesEntries.Add(brirariaEntry);
        }
        else
            index[key] = new List<PlatformEntityEntry> { brirariaEntry };
    }

    public IEnumerable<PlatformEntityEntry<TEntity>> GetEntityEntries<TEntity>() => GetEntries<TEntity>(_index);

    public IEnumerable<PlatformEntityEntry<TEntity>> GetEntityEntriesIncludeInheritedTypes<TEntity>() => GetEntries<TEntity>(_indexIncludingBaseAndExtensions);

    public IEnumerable<PlatformEntityEntry> GetEntityEntries(Type entityType) => GetEntries(entityType, _index);

    public IEnumerable<PlatformEntityEntry> GetEntityEntriesIncludeInheritedTypes(Type entityType) => GetEntries(entityType, _indexIncludingBaseAndExtensions);

    public IEnumerable<Type> GetTrackedTypes() => _index.Keys;

    public IEnumerable<PlatformEntityEntry> GetTrackedEntries() => _index.SelectMany(x => x.Value);

    private static IEnumerable<PlatformEntityEntry<TEntity>> GetEntries<TEntity>(Dictionary<Type, IList<PlatformEntityEntry>> index)
    {
        // A missing key leaves typeEntries null, and the return line turns that into an empty
        // array.
        index.TryGetValue(typeof(TEntity), out var typeEntries);
        var result = typeEntries?.Select(x => (PlatformEntityEntry<TEntity>)x);
        return result ?? Array.Empty<PlatformEntityEntry<TEntity>>();
    }

    private static IEnumerable<PlatformEntityEntry> GetEntries(Type entityType, Dictionary<Type, IList<PlatformEntityEntry>> index)
    {
        index.TryGetValue(entityType, out var typeEntries);
        var result = typeEntries;
        return result ?? Array.Empty<PlatformEntityEntry>();
    }
}
