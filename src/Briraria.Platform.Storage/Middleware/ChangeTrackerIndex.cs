using System;
using System.Linq;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;

namespace Briraria.Platform.Storage.Middleware
{
	/// <summary>
	/// Индекс сущностей из <see cref="ChangeTracker"/>. Индекс ускорит работу с сущностями из <see cref="ChangeTracker"/>,
	/// т.к. запрос идет по индексированному словарю, а не по коллекции.
	/// </summary>
	public class ChangeTrackerIndex
	{
		private Dictionary<Type, IList<EntityEntry>> _index = new ();

		/// <summary>
		/// Добавляет сущность в индекс.
		/// </summary>
		/// <param name="entry">Сущность из контекста БД.</param>
		public void AddEntityToIndex(EntityEntry entry)
		{
			if (entry.Entity is not IKeyedEntity keyedEntity)
			{
				return;
			}

			var typeMainInterface = keyedEntity.GetMainInterface();
			if (_index.TryGetValue(typeMainInterface, out var entitiesOfTypeMainInterface))
			{
				var entityEntry = entitiesOfTypeMainInterface.FirstOrDefault(x => x.Entity == entry.Entity);
				if (entityEntry is not null)
				{
					return;
				}

				entitiesOfTypeMainInterface.Add(entry);
			}
			else
			{
				_index[typeMainInterface] = new List<EntityEntry>() { entry };
			}
		}

		/// <summary>
		/// Возвращает сущности определённого типа из <see cref="ChangeTracker"/>.
		/// </summary>
		/// <typeparam name="TEntity">Тип сущности.</typeparam>
		/// <param name="condition">Дополнительное правило фильтрации.</param>
		/// <returns>Подходящие сущности.</returns>
		public IEnumerable<EntityEntry> GetEntityEntries<TEntity>(Func<EntityEntry, bool> condition = default)
		{
			_index.TryGetValue(typeof(TEntity), out var entitiesFromIndex);

			IEnumerable<EntityEntry> entityEntries = entitiesFromIndex;
			if (entityEntries is null)
			{
				return Array.Empty<EntityEntry>();
			}

			if (condition is not null)
			{
				entityEntries = entityEntries.Where(condition);
			}

			return entityEntries;
		}
	}
}
