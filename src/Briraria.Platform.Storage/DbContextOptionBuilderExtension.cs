using System;
using System.Collections.Generic;
using System.Linq;

using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;
using Briraria.Platform.Storage.Execution.SqlServer;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;
using Briraria.Platform.Storage.Execution.PostgreSQL;
using Briraria.Platform.Storage.Execution.Oracle;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;

namespace Briraria.Platform.Storage
{
	/// <summary>
	/// Обеспечивает методы расширения, облегчающие конфигурирование объекта <see cref="DbContextOptionsBuilder" />.
	/// </summary>
	public static class DbContextOptionBuilderExtension
	{
		/// <summary>
		/// Выполняет конфигурацию строителя опций для работы с соответствующим <see cref="HbmProviderType" /> поставщиком БД.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="serviceProvider">Объект <see cref="IServiceProvider" /> с зарегистрированными сервисами времени выполнения .NET.</param>
		/// <param name="providerType">Тип поставщика.</param>
		/// <param name="connectionString">Строка подключения к БД.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		internal static DbContextOptionsBuilder UseProvider(
			this DbContextOptionsBuilder optionsBuilder,
			IServiceProvider serviceProvider,
			HbmProviderType providerType,
			string connectionString)
		{
			// Each provider gets the same extension set: string comparison, TVP operations,
			// migrations, a retrying execution strategy and row numbers. TVPs travel as a data
			// reader on SQL Server, as XML on Oracle, and in the default form on PostgreSQL. Each
			// retrying strategy is built from the dependencies EF Core passes in.
			if (providerType == HbmProviderType.SqlServer)
				return optionsBuilder
					.UseSqlServer(connectionString, builder => builder
						.AddStringCompareSupport()
						.AddTvpOperationsSupport(SqlServerTvpType.DataReader)
						.AddMigrationsSupport()
						.ExecutionStrategy(dependencies => new SqlServerRetryingExecutionStrategyEx(dependencies))
						.AddRowNumberSupport());

			if (providerType == HbmProviderType.Npgsql)
			{
				// PostgreSQL connects through an NpgsqlDataSource registered under the options'
				// context type, not through connectionString. GetRequiredKeyedService throws when
				// none is registered for that key.
				var dataSource = serviceProvider.GetRequiredKeyedService<NpgsqlDataSource>(optionsBuilder.Options.ContextType);

				return optionsBuilder
					.UseNpgsql(dataSource, builder => builder
						.AddStringCompareSupport()
						.AddTvpOperationsSupport()
						.AddMigrationsSupport()
						.ExecutionStrategy(dependencies => new NpgsqlRetryingExecutionStrategyEx(dependencies))
						.AddRowNumberSupport());
			}

			if (providerType == HbmProviderType.Oracle)
				return optionsBuilder
					.UseOracle(connectionString, builder => builder
						.AddStringCompareSupport()
						.AddTvpOperationsSupport(OracleTvpType.Xml)
						.AddMigrationsSupport()
						.ExecutionStrategy(dependencies => new OracleRetryingExecutionStrategyEx(dependencies))
						.UseOracleSQLCompatibility(OracleSQLCompatibility.DatabaseVersion19)
						.AddRowNumberSupport());

			// Any other provider type leaves the builder unchanged, with no database provider
			// configured.
			return optionsBuilder;
		}

		/// <summary>
		/// Регистрация дополнительных настроек <see cref="ModelBuilder" />. Новые настройки объединяются с уже существующими настройками.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="modelAction">Действие настройки <see cref="ModelBuilder" />.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseModelAction(this DbContextOptionsBuilder optionsBuilder, Action<ModelBuilder> modelAction = null)
		{
			// All Use* methods here share one ModelOptionsExtension: the existing one is taken and
			// updated, or a new one is created. AddOrUpdateExtension then stores it. Calls
			// therefore combine, and each single-valued setting keeps the last value written.
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();

			// Actions are combined into one delegate and run in registration order. A null action
			// adds nothing and leaves earlier ones in place.
			if (modelAction is not null)
				extension.ModelAction += modelAction;

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Регистрация класса <see cref="IConstraintNameCustomizer" />.
		/// </summary>
		/// <typeparam name="T">Тип <see cref="IConstraintNameCustomizer" />, который будет зарегистирован.</typeparam>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseConstraintNameCustomizer<T>(this DbContextOptionsBuilder optionsBuilder) where T : class, IConstraintNameCustomizer
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// A later call replaces the customizer type; only the type is stored here, not an
			// instance.
			extension.ConstraintNameCustomizer = typeof(T);

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Регистрация класса <see cref="INameCustomizer" />.
		/// </summary>
		/// <typeparam name="T">Тип <see cref="INameCustomizer" />, который будет зарегистирован.</typeparam>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseNameCustomizer<T>(this DbContextOptionsBuilder optionsBuilder) where T : class, INameCustomizer
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			extension.NameCustomizer = typeof(T);

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Определяет использование указанного поставщика для фамилизации схемы базы данных.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="useProviderNaming">Признак использования именования поставщика.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseProviderNaming(this DbContextOptionsBuilder optionsBuilder, bool useProviderNaming = true)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// The default is true; a later call with false switches provider naming off again.
			extension.UseProviderNaming = useProviderNaming;

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Установка расширения подключения для контекста базы данных.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="connection">Объект подключения.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseConnection(this DbContextOptionsBuilder optionsBuilder, System.Data.Common.DbConnection connection)
		{
			if (connection is null)
				return optionsBuilder;

			// A provider must be configured first: Single throws when there is no relational
			// extension, or more than one. WithConnection returns a modified copy, which is why
			// the result is passed back to AddOrUpdateExtension. The connection string is cleared
			// so that the given connection is the only one configured. A null connection leaves
			// the builder unchanged.
			var extension = optionsBuilder.Options.Extensions.OfType<RelationalOptionsExtension>().Single().WithConnection(connection).WithConnectionString(null);

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Указывает дополнительные параметры конфигурации поставщика каждый раз, когда этот поставщик включен для данного <see cref="DbContext" />.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="commandTimeout">Таймаут коммманд в секундах</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder WithCommandTimeout(this DbContextOptionsBuilder optionsBuilder, int commandTimeout)
		{
			// The same ordering rule as UseConnection applies: call this after the provider is
			// configured. The value is in seconds, and the copy returned by WithCommandTimeout
			// replaces the relational extension.
			var extension = optionsBuilder.Options.Extensions.OfType<RelationalOptionsExtension>().Single().WithCommandTimeout(commandTimeout);

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Указывает дополнительные параметры конфигурации поставщика каждый раз, когда этот поставщик включен для данного <see cref="DbContext" />.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="timeSpan">Таймаут комманды</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder WithCommandTimeout(this DbContextOptionsBuilder optionsBuilder, TimeSpan timeSpan) =>
			optionsBuilder.WithCommandTimeout((int) timeSpan.TotalSeconds);

		/// <summary>
		/// Регистрация класса <see cref="DynamicModelCacheKeyFactory" />.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="modelCacheKeyGenerator">Генератор ключа кеширования <see cref="DbContext" />.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseModelCacheKeyGenerator(this DbContextOptionsBuilder optionsBuilder, Func<object> modelCacheKeyGenerator)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// The generator and the replacement key factory are set in one call so they are always
			// configured together.
			extension.ModelCacheKeyGenerator = modelCacheKeyGenerator;

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder.ReplaceService<IModelCacheKeyFactory, DynamicModelCacheKeyFactory>();
		}

		/// <summary>
		/// Регистрация класса <see cref="IDatabaseInitializer" />.
		/// </summary>
		/// <typeparam name="T">Тип <see cref="IDatabaseInitializer" />, который будет зарегистирован.</typeparam>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseDatabaseInitializer<T>(this DbContextOptionsBuilder optionsBuilder) where T : class, IDatabaseInitializer =>
			optionsBuilder.UseDatabaseInitializer(typeof(T));

		/// <summary>
		/// Регистрация класса <paramref name="initializerType" />, реализующий  <see cref="IDatabaseInitializer" />.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="initializerType">Тип <see cref="IDatabaseInitializer" />, который будет зарегистирован.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseDatabaseInitializer(this DbContextOptionsBuilder optionsBuilder, Type initializerType)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// The type is appended; it is neither instantiated nor checked here.
			extension.DatabaseInitializers.Add(initializerType);

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Регистрация классов <paramref name="initializers" />, реализующих  <see cref="IDatabaseInitializer" />.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="initializers">Тип <see cref="IDatabaseInitializer" />, который будет зарегистирован.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseDatabaseInitializers(this DbContextOptionsBuilder optionsBuilder, IEnumerable<IDatabaseInitializer> initializers)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// Only each instance's runtime type is kept; the instance and any state it carries are
			// discarded.
			foreach (var initializer in initializers)
				extension.DatabaseInitializers.Add(initializer.GetType());

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Регистрация классов <paramref name="initializerTypes" />, реализующих  <see cref="IDatabaseInitializer" />.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="initializerTypes">Тип <see cref="IDatabaseInitializer" />, который будет зарегистирован.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseDatabaseInitializers(this DbContextOptionsBuilder optionsBuilder, IEnumerable<Type> initializerTypes)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// Types are appended in the order given.
			foreach (var initializerType in initializerTypes)
				extension.DatabaseInitializers.Add(initializerType);

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Определяет конфигурацию приложения.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="configuration">Конфигурация приложения.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseConfiguration(this DbContextOptionsBuilder optionsBuilder, IConfiguration configuration)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// Replaces any configuration set earlier.
			extension.Configuration = configuration;

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Регистрация дополнительных сервисов в <see cref="IServiceCollection" />. Новые настройки объединяются с уже существующими сервисами.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="servicesAction">Действие регистрации сервисов в <see cref="IServiceCollection" />.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder UseServicesAction(this DbContextOptionsBuilder optionsBuilder, Action<IServiceCollection> servicesAction = null)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();

			// As with ModelAction, services actions accumulate, and a null action adds nothing.
			if (servicesAction is not null)
				extension.ServicesAction += servicesAction;

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}

		/// <summary>
		/// Регистрация поддержки функций окна.
		/// </summary>
		/// <param name="optionsBuilder">Исходный объект <see cref="DbContextOptionsBuilder" />.</param>
		/// <param name="value">Флаг, интерпретирующий операции оконной функции как RowNumber.</param>
		/// <returns>Объект <see cref="DbContextOptionsBuilder" /> с добавленной конфигурацией поставщика БД.</returns>
		public static DbContextOptionsBuilder AddRowNumberSupport(this DbContextOptionsBuilder optionsBuilder, bool value = true)
		{
			var extension = optionsBuilder.Options.FindExtension<ModelOptionsExtension>() ?? new ModelOptionsExtension();
			// Passing false turns window function support off again.
			extension.WindowFunctionsSupportEnabled = value;

			((IDbContextOptionsBuilderInfrastructure) optionsBuilder).AddOrUpdateExtension(extension);
			return optionsBuilder;
		}
	}
}
