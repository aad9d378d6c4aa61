using Briraria.Platform.Metadata;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Обеспечивает методы расширения, облегчающие конфигурирование объекта <see cref="EntityTypeBuilder{TEntity}" />.
	/// </summary>
	public static class EntityTypeBuilderExtension
	{
		/// <summary>
		/// Конфигурация имени таблицы конфигурируемой сущности.
		/// </summary>
		/// <typeparam name="T">Тип объекта сущности.</typeparam>
		/// <param name="entityTypeBuilder">Исходный объект <see cref="EntityTypeBuilder{TEntity}" />.</param>
		/// <param name="providerType">Тип поставщика данных для которого выполняется конфигурирование.</param>
		/// <param name="name">Имя таблицы.</param>
		/// <param name="schema">Схема таблицы.</param>
		/// <returns>Объект <see cref="EntityTypeBuilder{TEntity}" /> с добавленной конфигурацией поставщика БД.</returns>
		public static EntityTypeBuilder<T> ToTable<T>(this EntityTypeBuilder<T> entityTypeBuilder, HbmProviderType providerType, string name, string schema) where T : class =>
			entityTypeBuilder.ToTable(providerType, name, schema, new string[4]);

		/// <summary>
		/// Конфигурация имени таблицы конфигурируемой сущности.
		/// </summary>
		/// <typeparam name="T">Тип объекта сущности.</typeparam>
		/// <param name="entityTypeBuilder">Исходный объект <see cref="EntityTypeBuilder{TEntity}" />.</param>
		/// <param name="providerType">Тип поставщика данных для которого выполняется конфигурирование.</param>
		/// <param name="name">Имя таблицы.</param>
		/// <param name="schema">Схема таблицы.</param>
		/// <param name="query">JOIN из представлений, функций или синонимов.</param>
		/// <returns>Объект <see cref="EntityTypeBuilder{TEntity}" /> с добавленной конфигурацией поставщика БД.</returns>
		public static EntityTypeBuilder<T> ToTable<T>(this EntityTypeBuilder<T> entityTypeBuilder, HbmProviderType providerType, string name, string schema, string query) where T : class =>
			entityTypeBuilder.ToTable(providerType, name, schema, new[] {query, null, null, null});

		/// <summary>
		/// Конфигурация имени таблицы конфигурируемой сущности.
		/// </summary>
		/// <typeparam name="T">Тип объекта сущности.</typeparam>
		/// <param name="entityTypeBuilder">Исходный объект <see cref="EntityTypeBuilder{TEntity}" />.</param>
		/// <param name="providerType">Тип поставщика данных для которого выполняется конфигурирование.</param>
		/// <param name="name">Имя таблицы.</param>
		/// <param name="schema">Схема таблицы.</param>
		/// <param name="queries">JOIN из представлений, функций или синонимов.</param>
		/// <returns>Объект <see cref="EntityTypeBuilder{TEntity}" /> с добавленной конфигурацией поставщика БД.</returns>
		public static EntityTypeBuilder<T> ToTable<T>(this EntityTypeBuilder<T> entityTypeBuilder, HbmProviderType providerType, string name, string schema, string[] queries)
			where T : class
		{
			// The table name is always set first, so a null or malformed queries array still
			// leaves the entity mapped to the table.
			entityTypeBuilder.ToTable(name, schema);
			if (queries is null) return entityTypeBuilder;
			// Exactly four slots are expected: slot 0 is the shared default and slots 1–3 are per
			// provider. Any other length is ignored without error.
			if (queries.Length != 4) return entityTypeBuilder;

			var defaultQuery = queries[0];
			if (defaultQuery is not null)
				for (var i = 1; i < queries.Length; i++)
				{
					// This writes through a ref into the caller's array, so the caller's array
					// comes back with its empty slots filled.
					ref var targetQuery = ref queries[i];
					// Only empty provider slots take the default. Example: {"q", null, "p", null}
					// becomes {"q", "q", "p", "q"}.
					targetQuery ??= defaultQuery;
				}
			// The provider slot is the enum value plus one, skipping the default slot. A value
			// that casts outside 0–2 makes this index throw.
			var query = queries[(int) providerType + 1];

			// A null result means no default and no provider query, so only the table mapping
			// applies.
			if (query is not null) entityTypeBuilder.ToSqlQuery(query);
			return entityTypeBuilder;
		}

		/// <summary>
		/// Конфигурация имени представления конфигурируемой сущности.
		/// </summary>
		/// <typeparam name="T">Тип объекта сущности.</typeparam>
		/// <param name="entityTypeBuilder">Исходный объект <see cref="EntityTypeBuilder{TEntity}" />.</param>
		/// <param name="providerType">Тип поставщика данных для которого выполняется конфигурирование.</param>
		/// <param name="name">Имя представления.</param>
		/// <param name="schema">Схема представления.</param>
		/// <returns>Объект <see cref="EntityTypeBuilder{TEntity}" /> с добавленной конфигурацией поставщика БД.</returns>
		public static EntityTypeBuilder<T> ToView<T>(this EntityTypeBuilder<T> entityTypeBuilder, HbmProviderType providerType, string name, string schema) where T : class =>
			entityTypeBuilder.ToView(providerType, name, schema, new string[4]);

		/// <summary>
		/// Конфигурация имени представления конфигурируемой сущности.
		/// </summary>
		/// <typeparam name="T">Тип объекта сущности.</typeparam>
		/// <param name="entityTypeBuilder">Исходный объект <see cref="EntityTypeBuilder{TEntity}" />.</param>
		/// <param name="providerType">Тип поставщика данных для которого выполняется конфигурирование.</param>
		/// <param name="name">Имя представления.</param>
		/// <param name="schema">Схема представления.</param>
		/// <param name="query">JOIN из представлений, функций или синонимов.</param>
		/// <returns>Объект <see cref="EntityTypeBuilder{TEntity}" /> с добавленной конфигурацией поставщика БД.</returns>
		public static EntityTypeBuilder<T> ToView<T>(this EntityTypeBuilder<T> entityTypeBuilder, HbmProviderType providerType, string name, string schema, string query) where T : class =>
			entityTypeBuilder.ToView(providerType, name, schema, new[] {query, null, null, null});

		/// <summary>
		/// Конфигурация имени представления конфигурируемой сущности.
		/// </summary>
		/// <typeparam name="T">Тип объекта сущности.</typeparam>
		/// <param name="entityTypeBuilder">Исходный объект <see cref="EntityTypeBuilder{TEntity}" />.</param>
		/// <param name="providerType">Тип поставщика данных для которого выполняется конфигурирование.</param>
		/// <param name="name">Имя представления.</param>
		/// <param name="schema">Схема представления.</param>
		/// <param name="queries">JOIN из представлений, функций или синонимов.</param>
		/// <returns>Объект <see cref="EntityTypeBuilder{TEntity}" /> с добавленной конфигурацией поставщика БД.</returns>
		public static EntityTypeBuilder<T> ToView<T>(this EntityTypeBuilder<T> entityTypeBuilder, HbmProviderType providerType, string name, string schema, string[] queries) where T : class
		{
			entityTypeBuilder.ToView(name, schema);
			if (queries is null) return entityTypeBuilder;
			// Same four-slot layout as ToTable: slot 0 is the default and slots 1–3 are per
			// provider. Any other length keeps only the view mapping.
			if (queries.Length != 4) return entityTypeBuilder;

			var defaultQuery = queries[0];
			if (defaultQuery is not null)
				for (var i = 1; i < queries.Length; i++)
				{
					ref var targetQuery = ref queries[i];
					// Writes into the caller's array in place, the same as in ToTable.
					targetQuery ??= defaultQuery;
				}
			var query = queries[(int) providerType + 1];

			// The view query is not applied through ToSqlQuery. It is only stored under the
			// "Subselect" annotation on the entity type.
			if (query is not null) entityTypeBuilder.Metadata.SetAnnotation("Subselect", query);
			return entityTypeBuilder;
		}

		/// <summary>
		/// Установка пользовательского нейминга для имен таблиц, индексов, ключей и схем базы данных.
		/// </summary>
		/// <typeparam name="T">Тип объекта сущности.</typeparam>
		/// <param name="builder">Исходный объект <see cref="EntityTypeBuilder{TEntity}" />.</param>
		/// <param name="value">Значение для установки свойства UseProviderNaming</param>
		/// <returns>Объект <see cref="EntityTypeBuilder{TEntity}" /> с добавленной конфигурацией поставщика БД.</returns>
		public static EntityTypeBuilder<T> UseProviderNaming<T>(this EntityTypeBuilder<T> builder, bool value = true) where T : class
		{
			// The flag is stored per entity type under the same annotation key that the obsolete
			// ModelBuilder overload sets on the whole model.
			builder.Metadata.SetAnnotation("UseProviderNaming", value);
			return builder;
		}
	}
}
