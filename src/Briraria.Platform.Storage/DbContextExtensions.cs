/*
 * Extension methods over IDbContext that look up entities by lists of primary-key values and read
 * table, column, provider, connection and annotation data from the EF Core model. Every key lookup
 * ends in FindCollectionPrivate. The public overloads find the entity CLR type (from a generic
 * argument, a Type, or a DbSet property name) and read its primary-key properties. They then pack
 * each key into a KeyRecord of matching arity, with int key types widened to long. When the types
 * are known only at runtime, FindCollectionPrivate is called through reflection. It filters the
 * entity source with a predicate that matches each record's ItemN against the Nth key property.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Common;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Comparision;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Predicates;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Thinktecture;
using StringExtension = Briraria.Platform.Metadata.StringExtension;
using TypeExtensions = Briraria.Platform.Storage.Comparision.TypeExtensions;

namespace Briraria.Platform.Storage;

public static class DbContextExtensions
{
	#region FindCollection для List<[in] TEntity>

	/// <summary>
	/// Each inner array is one whole key, with values in primary-key order; for a key (Id, Code) a
	/// call might pass new[] { new object[] { 5, "A" } }.
	/// </summary>
	public static IQueryable<TEntity> FindCollection<TEntity>(this IDbContext dbContext, object[][] keyValues, IQueryable<TEntity>? sourceDbSet = null) where TEntity : class, IKeyedEntity
		=> (IQueryable<TEntity>)dbContext.FindCollectionAsObject(typeof(TEntity), keyValues, sourceDbSet); // FindCollection или 1 ключ или составной ключ por List object[]

	public static IQueryable<IKeyedEntity> FindCollection(this IDbContext dbContext, Type entityType, object[][] keyValues, IQueryable<IKeyedEntity>? sourceDbSet = null)
		=> (IQueryable<IKeyedEntity>)dbContext.FindCollectionAsObject(entityType, keyValues, sourceDbSet); // FindCollection или 1 ключ или составной ключ From object[][]

	public static IQueryable<IKeyedEntity> FindCollection(this IDbContext dbContext, string name, object[][] keyValues)
	{
		// The name is matched against the simple type name of each DbSet property's element, not
		// the namespace-qualified name.
		var entityType = dbContext.GetEntityTypeByName(name);
		var result = dbContext.FindCollectionAsObject(entityType, keyValues);
		return (IQueryable<IKeyedEntity>)result;
	} // FindCollection для 1 ключевой сущности или составного ключа по имени

	public static IQueryable<IKeyedEntity> FindCollection<TSingleKey>(this IDbContext dbContext, Type entityType, TSingleKey[] singleKeyValues, IQueryable<IKeyedEntity>? sourceDbSet = null) // FindCollection для 1 ключевой сущности
	{
		// Handles single-column keys passed as a flat array instead of one array per key.
		var keyProperties = dbContext.GetPrimaryKeyProperties(entityType);
		Array keys;
		Type keyRecordType;
		// An int key property is widened to long, so for an int key the record type is
		// KeyRecord<long>.
		var keyPropertyTypes = keyProperties.Select(p =>
		{
			var unwrappedType = p.PropertyType.UnwrapNullableType();
			return unwrappedType == typeof(int) ? typeof(long) : unwrappedType;
		}).ToArray();
		// A composite key is rejected here; use the object[][] overloads for those.
		if (keyPropertyTypes.Length > 1)
			throw new IndexOutOfRangeException("Первичный ключ должен быть односоставным");
		var keyPropType = keyPropertyTypes[0];
		// int keys travel widened to long, as the key type above is: through the per-value branch
		if (typeof(TSingleKey) != typeof(object) && typeof(TSingleKey) != typeof(int))
		{
			// A typed array must match the widened key type exactly; for example, long[] against
			// an int key passes because the key type is long, while Guid[] against it throws.
			if (typeof(TSingleKey) != keyPropType)
				throw new ArgumentException($"Несопадение входного типа {typeof(TSingleKey).Name} с типом первичного ключа {keyPropType.Name}");
			keyRecordType = typeof(KeyRecord<TSingleKey>);
			keys = singleKeyValues.Select(v => new KeyRecord<TSingleKey>(v)).ToArray();
		}
		else
		{
			// For object[] and int[] input, each value is checked on its own, and an int is
			// accepted where the widened key type is long.
			keyRecordType = GetFtRecordType(keyPropertyTypes);
			keys = Array.CreateInstance(keyRecordType, singleKeyValues.Length);
			for (var j = 0; j < singleKeyValues.Length; j++)
			{
				var keyVal = singleKeyValues[j];
				if (!(keyVal is int && keyPropType == typeof(long)))
				{
					// A null element would throw at GetType here before any record is built.
					if (keyVal.GetType() != keyPropType)
						throw new ArgumentException($"Несопадение типа {keyVal} с {keyPropType.Name}");
				}

				var newItem = Activator.CreateInstance(keyRecordType, keyVal);
				keys.SetValue(newItem, j);
			}
		}

		// Reflection is needed because the entity and record types exist only as runtime Type
		// values here, so the generic method must be closed with MakeGenericMethod.
		var method = typeof(DbContextExtensions).GetMethod(nameof(FindCollectionPrivate), BindingFlags.NonPublic | BindingFlags.Static    
		)!;
		var specificMethod = method.MakeGenericMethod(entityType, keyRecordType);

		// Exceptions raised inside the invoked method reach the caller wrapped in
		// TargetInvocationException.
		return (IQueryable<IKeyedEntity>)specificMethod.Invoke(null,
			new object?[] { dbContext, keyProperties, keys, sourceDbSet })!;
	}

	public static IQueryable<IKeyedEntity> FindCollection<TSingleKey>(this IDbContext dbContext, string name, TSingleKey[] keyValues) // FindCollection для 1 ключевой сущности по имени
	{
		var entityType = dbContext.GetEntityTypeByName(name);
		// Resolves the name to a Type and reuses the single-key overload, so the same type checks
		// apply.
		return dbContext.FindCollection(entityType, keyValues);
	}

	#endregion
	
	#region FindCollection для List<[in] TKeyRecord[in] keyValues>

	/// <summary>
	/// The compile-time path does no type or length checks; TKeyRecord must expose Item1..ItemN in
	/// the same order as the primary-key properties.
	/// </summary>
	public static IQueryable<TEntity> FindCollection<TEntity, TKeyRecord>(this IDbContext dbContext, TKeyRecord[] keyValues, IQueryable<TEntity>? sourceDbSet = null)
		where TEntity : class, IKeyedEntity
		where TKeyRecord : class, IKeyRecord
	{
		var keyProperties = dbContext.GetPrimaryKeyProperties(typeof(TEntity));
		return FindCollectionPrivate(dbContext, keyProperties, keyValues, sourceDbSet);
	}

	public static IQueryable<TEntity> FindCollection<TDbContext, TEntity, TKeyRecord>(
		this TDbContext dbContext,
		TKeyRecord[] keyValues,
		Func<TDbContext, IQueryable<TEntity>>? getQueryable)
		where TDbContext : IDbContext
		where TEntity : class, IKeyedEntity
		where TKeyRecord : class, IKeyRecord
	{
		// When getQueryable is null, FindCollectionPrivate falls back to the full entity set.
		var queryable = getQueryable?.Invoke(dbContext);
		return dbContext.FindCollection(keyValues, queryable);
	}

	#endregion

	#region private

		/// <summary>
		/// Single throws when no DbSet property, or more than one, has an element type with this
		/// simple name.
		/// </summary>
		private static Type GetEntityTypeByName(this IDbContext dbContext, string entityName)
	{
		var allDbSetTypes = dbContext.GetType().GetProperties().Where(
			info => info.PropertyType.Name == "DbSet`1" &&
			        info.PropertyType.GetGenericArguments()[0].Name == entityName
		).Select(info => info.PropertyType.GetGenericArguments()[0]);
		
		return allDbSetTypes.Single();
	}

	/// <summary>
	/// Keeps EF's primary-key property order, which decides which ItemN each property is paired
	/// with; an entity with no primary key fails here.
	/// </summary>
	private static PropertyInfo[] GetPrimaryKeyProperties(this IDbContext dbContext, Type typeEntity)
	{
		return dbContext.GetEntityType(typeEntity).FindPrimaryKey()!.Properties
			.Select(p => typeEntity.GetRequiredProperty(p.Name)).ToArray();
	}

	private static Type GetFtRecordType(Type[] keyPropertyTypes)
	{
		// Keys with one to four columns are supported; any other count throws.
		Type keyRecordType = keyPropertyTypes.Length switch
		{
			1 => typeof(KeyRecord<>),
			2 => typeof(KeyRecord<,>),
			3 => typeof(KeyRecord<,,>),
			4 => typeof(KeyRecord<,,,>),
			_ => throw new ArgumentOutOfRangeException()
		};

		return keyRecordType.MakeGenericType(keyPropertyTypes);
	}

	private static object? FindCollectionAsObject(
		this IDbContext dbContext,
		Type entityType,
		object[][] keyValues,
		IQueryable<IKeyedEntity>? sourceDbSet = null)
	{
		// Record item types are the key property types with Nullable unwrapped and int widened to
		// long.
		var keyProperties = dbContext.GetPrimaryKeyProperties(entityType);
		var keyPropertyTypes = keyProperties.Select(p =>
		{
			var unwrappedType = p.PropertyType.UnwrapNullableType();
			return unwrappedType == typeof(int) ? typeof(long) : unwrappedType;
		}).ToArray();

		var keyRecordType = GetFtRecordType(keyPropertyTypes);
		var keys = Array.CreateInstance(keyRecordType, keyValues.Length);
		for (var i = 0; i < keyValues.Length; i++)
		{
			var value = keyValues[i];
			if (value.Length != keyPropertyTypes.Length)
				throw new IndexOutOfRangeException("Длина массива объектов не совпадает с количеством типов");
			for (var j = 0; j < keyPropertyTypes.Length; j++)
			{
				// For a key (int Id, string Code), the types are long and string: the row { 5, "A"
				// } passes, { 5L, "A" } passes, and { "5", "A" } throws.
				if (!(value[j] is int && keyPropertyTypes[j] == typeof(long)))
				{
					if (value[j].GetType() != keyPropertyTypes[j])
						throw new ArgumentException($"Несопадение типа {value[j]} с {keyPropertyTypes[j].Name}");
				}
			}

			// The row array itself is passed as the constructor argument list, so its length must
			// equal the record arity, as checked above.
			var newItem = Activator.CreateInstance(keyRecordType, keyValues[i]);
			keys.SetValue(newItem, i);
		}

		var method = typeof(DbContextExtensions).GetMethod(nameof(FindCollectionPrivate), BindingFlags.NonPublic | BindingFlags.Static)!;
		var specificMethod = method.MakeGenericMethod(entityType, keyRecordType);
		return specificMethod.Invoke(null, new object?[] { dbContext, keyProperties, keys, sourceDbSet });
	}

	/// <summary>
	/// Находит сущности по списку ключей
	/// </summary>
	private static IQueryable<TEntity> FindCollectionPrivate<TEntity, TKeyRecord>(
		IDbContext db,
		IReadOnlyList<PropertyInfo> keyProperties,
		TKeyRecord[] keyValues,
		IQueryable<TEntity>? queryable = null)
		where TEntity : class
		where TKeyRecord : class, IKeyRecord
	{
		// The key records become a query source, so the lookup can run as a correlated Any over
		// them.
		var keysAsQueryable = db.AsQueryable(keyValues);
		// Written as a lambda so the captured keysAsQueryable stays in the expression tree; its
		// bare Any() is the call that InjectConditionToAnyVisitor later receives the key condition
		// for.
		Expression<Func<TEntity, bool>> originalPredicate = entity => keysAsQueryable.Any();
		// The entity parameter is reused from this lambda so the built comparisons refer to the
		// same parameter the predicate declares.
		var entityParameter = originalPredicate.Parameters[0];
		var keyRecordParameter = Expression.Parameter(typeof(TKeyRecord));

		Expression? finalCondition = null;
		for (int i = 0; i < keyProperties.Count; i++)
		{
			var keyProp = keyProperties[i];
			// Record properties are paired with key properties by position: the key property at
			// index 0 uses Item1, index 1 uses Item2, and so on.
			var itemKeyPropertyName = $"Item{i + 1}";
			var keyPropExpression = Expression.Property(keyRecordParameter, itemKeyPropertyName);

			Expression entityKeyExpression = Expression.Property(entityParameter, keyProp);
			
			// Проверка и приведение типов, чтобы избежать SQL ошибок и проблем с SQL generate query
			if (keyPropExpression.Type != entityKeyExpression.Type)
			{
				// Only the entity side is converted, for example int Id to long, so the comparison
				// has one type on both sides.
				entityKeyExpression = Expression.Convert(entityKeyExpression, keyPropExpression.Type);
			}

			var currentEquation = Expression.Equal(keyPropExpression, entityKeyExpression);
			
			// Conditions are chained with AndAlso; a two-column key gives r => r.Item1 == e.Id &&
			// r.Item2 == e.Code.
			finalCondition = finalCondition == null
				? currentEquation
				: Expression.AndAlso(finalCondition, currentEquation);
		}

		var lambdaCondition = Expression.Lambda<Func<TKeyRecord, bool>>(finalCondition!, keyRecordParameter);

		var injector = new InjectConditionToAnyVisitor(lambdaCondition);
		var modifiedPredicate = (Expression<Func<TEntity, bool>>)injector.Visit(originalPredicate);

		// The result is roughly source.Where(e => keys.Any(r => condition)), with the source
		// defaulting to the context's set for TEntity.
		return (queryable ?? db.AsQueryable<TEntity>()).Where(modifiedPredicate);
	}

	#endregion
	
	#region Получение данных базы
	
	public static string? GetTableName(this IDbContext context, Type type)
	{
		// A null type gives null instead of a lookup; this holds for the other metadata getters
		// below too.
		if (type == null) return null;
		var entityType = context.Model.FindEntityType(type);
		return entityType.GetTableName();
	}

	public static string? GetSchema(this IDbContext context, Type type)
	{
		if (type == null) return null;
		var entityType = context.Model.FindEntityType(type);
		return entityType.GetSchema();
	}

	public static string? GetColumnType(this IDbContext context,Type type, string propertyName)
	{
		if (type == null) return null;
		if (string.IsNullOrWhiteSpace(propertyName)) return null;
		var entity = context.Model.FindEntityType(type);
		var property = entity.FindProperty(propertyName);
		return property.GetColumnType();
	}
	
	public static string? GetColumnName(this IDbContext context,Type type, string propertyName)
	{
		if (type == null) return null;
		if (string.IsNullOrWhiteSpace(propertyName)) return null;
		var entityType = context.Model.FindEntityType(type);
		var schema = entityType.GetSchema();
		// Column names are resolved for the entity's table as a store object, because a property's
		// column name can depend on the table it maps to.
		var storeObjectId = StoreObjectIdentifier.Table(entityType.GetTableName()!, schema);
		var property = entityType.FindProperty(propertyName);
		return property.GetColumnName(storeObjectId);
	}

	/// <summary>
	/// Returns one column name per property name, in input order; unlike GetColumnName, the names
	/// are not checked for blanks.
	/// </summary>
	public static string[]? GetColumnNames(this IDbContext context, Type type, string[] propertyNames)
	{
		if (type == null) return null;
		var entityType = context.Model.FindEntityType(type);
		var schema = entityType.GetSchema();
		var storeObjectId = StoreObjectIdentifier.Table(entityType.GetTableName()!, schema);
		var columnNames = new List<string>();
		foreach (var propertyName in propertyNames)
		{
			var property = entityType.FindProperty(propertyName);
			var colType = property.GetColumnName(storeObjectId);
			columnNames.Add(colType);
		}

		return columnNames.ToArray();
	}

	public static DbConnection GetDbConnection(this IDbContext db)
	{
		return db.Database.GetDbConnection();
	}

	public static HbmProviderType GetProviderType(this IDbContext db)
	{
		return db.Database.GetProviderType();
	}
	
	public static DbProviderType GetDbProviderType(this IDbContext db)
	{
		return db.Database.GetProviderType().ToDbProviderType();
	}
	
	/// <summary>
	/// The connection string is read from a model annotation; GetAnnotation throws when the model
	/// has no "ConnectionString" annotation.
	/// </summary>
	public static string GetConnectionString(this IDbContext db)
	{
		var annotation = db.Model.GetAnnotation("ConnectionString");
		return (string)annotation.Value;
	}

	public static HbmModel GetHbmModel(this IDbContext db)
	{
		return db.Model.GetHbmModel();
	}

	/// <summary>
	/// The context must be a DbContext instance, or this cast throws.
	/// </summary>
	public static IEntityType GetEntityType(this IDbContext db, Type type)
	{
		return ((DbContext)db).GetEntityType(type);
	}

	public static IModelOptionsExtension? GetModelOptionsExtension(this DbContext context)
	{
		return context.GetService<IDbContextServices>().ContextOptions.FindExtension<ModelOptionsExtension>();
	}

	/// <summary>
	/// Uses a public DbSet property whose element type equals the mapped CLR type; SingleOrDefault
	/// throws if two such properties exist.
	/// </summary>
	public static IQueryable<T> AsQueryable<T>(this IDbContext db) where T : class
	{
		var entityType = db.GetEntityType(typeof(T));
		var prop = db.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.SingleOrDefault(p => p.GetMethod?.ReturnType.Name == "DbSet`1" && p.GetMethod.ReturnType.GenericTypeArguments[0] == entityType.ClrType);
		IQueryable<T> result;
		if (prop != null)
		{
			result = (IQueryable<T>)prop.GetMethod!.Invoke(db, null)!; // если есть готовое свойство то получаем его значение
		}
		else // если нет, то вызываем мето Set<T> с открытым параметром который сами меняем на закрытый тип который из схемы получили
		{
			// Asking for one generic parameter and no arguments selects Set<T>() and skips any
			// non-generic or parameterized Set overloads.
			var closedMethod = db.GetType().GetMethod("Set", 1, Array.Empty<Type>())!.MakeGenericMethod(entityType.ClrType);
			result = (IQueryable<T>)closedMethod.Invoke(db, null)!;
		}
		return result;
	}

	public static TService GetService<TService>(this IDbContext db) where TService : class
		=> ((IInfrastructure<IServiceProvider>)db).GetService<TService>();

	public static IModel GetDatabaseModel(this IDbContext db, bool useCache = true)
		=> db.GetDatabaseModel(null, useCache);

	public static IModel GetDatabaseModel(this IDbContext db, string? schema, bool useCache = true)
	{
		return ((DbContext)db).GetDatabaseModel(schema, useCache);
	}

	public static IModel GetDatabaseModel(this DbContext db, bool useCache = true)
		=> db.GetDatabaseModel(null, useCache);

	/// <summary>
	/// Reads the schema from the live database connection through the registered
	/// IDatabaseModelProvider, passing the schema filter and cache flag through unchanged.
	/// </summary>
	public static IModel GetDatabaseModel(this DbContext db, string? schema, bool useCache = true)
	{
		var databaseModelProvider = db.GetService<IDatabaseModelProvider>();
		var con = db.Database.GetDbConnection();
		return databaseModelProvider.GetDatabaseModel(con, schema, useCache);
	} 

	#endregion
	
	#region Работа с аннотациями

		/// <summary>
		/// Meta ids and interface names are stored as model annotations in two directions, keyed
		/// "InterfaceNameToMetaId:" and "MetaIdToInterfaceName:"; a missing annotation gives null.
		/// </summary>
		public static string? GetMetaIdByInterfaceName(this IDbContext db, string interfaceName)
		{
			var annotation = db.Model.FindAnnotation($"InterfaceNameToMetaId:{interfaceName}");
			return (string?)annotation?.Value;
		}
		
		public static string? GetInterfaceNameByMetaId(this IDbContext db, string metaId)
		{
			var annotation = db.Model.FindAnnotation($"MetaIdToInterfaceName:{metaId}");
			return (string?)annotation?.Value;
		}

		public static string? GetMetaIdByType(this IDbContext db, Type type)
		{
			if (type.IsInterface)
			{
				return db.GetMetaIdByInterfaceName(type.FullName);
			}

			var (ns, name) = type.FullName.Deconstruct(); //Namespace.Type.Name
			var interfaceTypeName = ns + ".I" + name;
			return db.GetMetaIdByInterfaceName(interfaceTypeName);
		}

	#endregion
	
	public static IKeyedEntity Create(this IDbContext db, Type type)
	{
		var entityType = db.GetEntityType(type);
		// Passing true allows a non-public parameterless constructor; the new instance is only
		// created, not attached to the context.
		return (IKeyedEntity)Activator.CreateInstance(entityType.ClrType, true)!;
	}
	
	public static T Create<T>(this IDbContext db) where T : class, IKeyedEntity
	{
		// Goes through the model lookup in Create(Type), so T must be a mapped entity type.
		return (T)db.Create(typeof(T));
	}
}
