/*
 * Contract for an index of tracked entity entries: built from a context, kept current by add and
 * update calls, and read by type or as a whole.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Platform.Storage.Middleware;

public interface IChangeTrackerIndex
{
    void FillChangeTrackerIndex(IDbContext db);
    void AddEntryToIndex(EntityEntry entry);
    void UpdateEntryInIndex(EntityEntry entry);

    IEnumerable<PlatformEntityEntry<TEntity>> GetEntityEntries<TEntity>();
    IEnumerable<PlatformEntityEntry> GetEntityEntries(Type entityType);
    /// <summary>
    /// These variants also cover types that inherit from the requested one.
    /// </summary>
    IEnumerable<PlatformEntityEntry<TEntity>> GetEntityEntriesIncludeInheritedTypes<TEntity>();
    IEnumerable<PlatformEntityEntry> GetEntityEntriesIncludeInheritedTypes(Type entityType);
    IEnumerable<Type> GetTrackedTypes();
    IEnumerable<PlatformEntityEntry> GetTrackedEntries();
}
