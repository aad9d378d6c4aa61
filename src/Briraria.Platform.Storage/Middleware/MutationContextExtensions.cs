/*
 * Extension methods on MutationContext that store a change-tracker index in the context's UserData
 * and read tracked entities and entries back through it. SetChangeTrackerIndex fills the index
 * from context.Db and then stores it under a fixed key. Every read method goes through
 * GetChangeTrackerIndex, which throws StorageException when nothing is stored, so
 * SetChangeTrackerIndex must run first on the same context. Entity-returning methods project the
 * Entity out of the PlatformEntityEntry sequences, and the Type-based overloads cast each entity
 * to IKeyedEntity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Properties;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Platform.Storage.Middleware
{
    public static class MutationContextExtensions
    {
        /// <summary>
        /// The index is filled before it is stored, so a reader can never pick up an unfilled
        /// index; if FillChangeTrackerIndex throws, nothing is stored. Calling this again replaces
        /// the earlier index.
        /// </summary>
        public static void SetChangeTrackerIndex(this MutationContext context, IChangeTrackerIndex changeTrackerIndex)
        {
            changeTrackerIndex.FillChangeTrackerIndex(context.Db);
            // This key must match the one read in GetChangeTrackerIndex.
            context.UserData["Briraria.Platform:ChangeTrackerIndex"] = changeTrackerIndex;
        }

        public static IChangeTrackerIndex GetChangeTrackerIndex(this MutationContext context)
        {
            if (context.UserData.TryGetValue("Briraria.Platform:ChangeTrackerIndex", out var index))
            {
                // The cast throws InvalidCastException if some other object was stored under the
                // same key.
                return (IChangeTrackerIndex) index;
            }

            throw new StorageException(Resources.ChangeTrackerIndexNotFound);
        }

        #region Entity

        /// <summary>
        /// GetChangeTrackerIndex runs as soon as this is called, so a missing index throws here,
        /// while the Select projection runs only when the result is enumerated.
        /// </summary>
        public static IEnumerable<TEntity> TrackedEntities<TEntity>(this MutationContext context) where TEntity : class
        {
            return TrackedPlatformEntries<TEntity>(context).Select(x => x.Entity);
        }

        [Obsolete("Use IEnumerable<PlatformEntityEntry<TEntity>> TrackedPlatformEntries<TEntity>(this MutationContext context)")]
        public static IEnumerable<TEntity> TrackedEntities<TEntity>(this MutationContext context, Func<EntityEntry, bool> @where) where TEntity : class
        {
            // The caller's filter sees the raw EntityEntry rather than the PlatformEntityEntry
            // wrapper.
            return TrackedPlatformEntries<TEntity>(context).Where(entry => where(entry.Entry)).Select(x => x.Entity);
        }

        [Obsolete("Use IEnumerable<PlatformEntityEntry<TEntity>> TrackedPlatformEntries<TEntity>(this MutationContext context)")]
        public static IEnumerable<TEntity> TrackedEntities<TEntity>(this MutationContext context, EntityState entityState) where TEntity : class
        {
            return TrackedPlatformEntries<TEntity>(context).Where(entry => entry.Entry.State == entityState).Select(x => x.Entity);
        }

        public static IEnumerable<IKeyedEntity> TrackedEntities(this MutationContext context, Type entityType)
        {
            // The cast runs lazily, so an entity that does not implement IKeyedEntity throws
            // InvalidCastException only during enumeration.
            return TrackedPlatformEntries(context, entityType).Select(x => (IKeyedEntity) x.Entity);
        }

        #endregion

        #region Entry

        /// <summary>
        /// Every other typed entity and entry method in this class builds on this call, either
        /// directly or through the same index call.
        /// </summary>
        public static IEnumerable<PlatformEntityEntry<TEntity>> TrackedPlatformEntries<TEntity>(this MutationContext context) where TEntity : class
        {
            return context.GetChangeTrackerIndex().GetEntityEntries<TEntity>();
        }

        [Obsolete("Use IEnumerable<PlatformEntityEntry<TEntity>> TrackedPlatformEntries<TEntity>(this MutationContext context)")]
        public static IEnumerable<EntityEntry> TrackedEntries<TEntity>(this MutationContext context)
        {
            return context.GetChangeTrackerIndex().GetEntityEntries<TEntity>().Select(x => x.Entry);
        }

        [Obsolete("Use IEnumerable<PlatformEntityEntry<TEntity>> TrackedPlatformEntries<TEntity>(this MutationContext context)")]
        public static IEnumerable<EntityEntry> TrackedEntries<TEntity>(this MutationContext context, Func<EntityEntry, bool> @where)
        {
            // The filter is applied after projecting to EntityEntry, so it sees only the
            // EntityEntry and not the wrapper.
            return context.GetChangeTrackerIndex().GetEntityEntries<TEntity>().Select(x => x.Entry).Where(@where);
        }

        [Obsolete("Use IEnumerable<PlatformEntityEntry<TEntity>> TrackedPlatformEntries<TEntity>(this MutationContext context)")]
        public static IEnumerable<EntityEntry> TrackedEntries<TEntity>(this MutationContext context, EntityState entityState)
        {
            return context.GetChangeTrackerIndex().GetEntityEntries<TEntity>().Select(x => x.Entry).Where(x => x.State == entityState);
        }

        public static IEnumerable<PlatformEntityEntry> TrackedPlatformEntries(this MutationContext context, Type entityType)
        {
            return context.GetChangeTrackerIndex().GetEntityEntries(entityType);
        }

        #endregion

        #region  IncludeInheritedTypes

        /// <summary>
        /// The inherited-types variants call separate index methods; which derived types they match
        /// is decided by the index, not here.
        /// </summary>
        public static IEnumerable<TEntity> TrackedEntitiesIncludeInheritedTypes<TEntity>(this MutationContext context) where TEntity : class
        {
            return TrackedPlatformEntriesIncludeInheritedTypes<TEntity>(context).Select(x => x.Entity);
        }

        public static IEnumerable<IKeyedEntity> TrackedEntitiesIncludeInheritedTypes(this MutationContext context, Type entityType)
        {
            // As with TrackedEntities(Type), an entity without IKeyedEntity fails only when the
            // sequence is enumerated.
            return TrackedPlatformEntriesIncludeInheritedTypes(context, entityType).Select(x => (IKeyedEntity) x.Entity);
        }

        #endregion

        #region IncludeInheritedTypes EntityEntry

        public static IEnumerable<PlatformEntityEntry<TEntity>> TrackedPlatformEntriesIncludeInheritedTypes<TEntity>(this MutationContext context) where TEntity : class
        {
            return context.GetChangeTrackerIndex().GetEntityEntriesIncludeInheritedTypes<TEntity>();
        }

        public static IEnumerable<PlatformEntityEntry> TrackedPlatformEntriesIncludeInheritedTypes(this MutationContext context, Type entityType)
        {
            return context.GetChangeTrackerIndex().GetEntityEntriesIncludeInheritedTypes(entityType);
        }

        #endregion
        

        /// <summary>
        /// Both of these methods pass straight through to the index and throw StorageException if
        /// no index has been set.
        /// </summary>
        public static IEnumerable<Type> GetTrackedTypes(this MutationContext context)
        {
            return context.GetChangeTrackerIndex().GetTrackedTypes();
        }

        public static IEnumerable<PlatformEntityEntry> GetTrackedPlatformEntries(this MutationContext context)
        {
            return context.GetChangeTrackerIndex().GetTrackedEntries();
        }
    }
}
