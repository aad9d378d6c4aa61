/*
 * Wraps an Entity Framework EntityEntry and exposes its entity, state and original values, with a
 * generic subclass that returns a typed entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Platform.Storage.Middleware
{
    public class PlatformEntityEntry
    {
        public object Entity => Entry.Entity;

        public EntityEntry Entry { get; }

        public EntityState State => Entry.State;

        public PropertyValues OriginalValues => Entry.OriginalValues;

        public PlatformEntityEntry(EntityEntry entityEntry)
        {
            Entry = entityEntry;
        }
    }
    public class PlatformEntityEntry<TEntity> : PlatformEntityEntry
    {
        public PlatformEntityEntry(EntityEntry entityEntry) : base(entityEntry)
        {
        }

        /// <summary>
        /// Hides the base Entity; the cast throws InvalidCastException if the tracked entity is not
        /// a TEntity.
        /// </summary>
        public new TEntity Entity => (TEntity) Entry.Entity;
    }
}
