/*
 * Registers an Entity Framework Core context for one of several database providers, either as a
 * plain context, as a scoped context also exposed under extra interfaces, or as a pooled context.
 * Each path first adds shared interceptors and helper services with Try-style calls, so repeated
 * registrations keep the entries already present. For PostgreSQL it also registers a data source
 * keyed by the implementation type. The options callback is composed from GetOptionsAction
 * followed by the caller's action. The generic EF Core AddDbContext or AddDbContextPool is then
 * invoked by reflection, because the context types are only known as Type values at run time.
 */
using Briraria.Platform.CodeGeneration;
using Briraria.Platform.Logging;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Interceptors;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using System;
using System.Linq;
using System.Reflection;

namespace Briraria.Platform.Storage;

/// <summary>
/// ServiceCollection Extension class.
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// Reflected handle to the EF Core AddDbContext overload with two generic type parameters that
    /// takes a provider-aware options action and two lifetimes; the parameter type array selects
    /// that single overload.
    /// </summary>
    internal static readonly MethodInfo AddDbContextMethod =
        typeof(EntityFrameworkServiceCollectionExtensions).GetMethod(
            nameof(EntityFrameworkServiceCollectionExtensions.AddDbContext), 2,
            new[]
            {
                typeof(IServiceCollection),
                typeof(Action<IServiceProvider, DbContextOptionsBuilder>),
                typeof(ServiceLifetime),
                typeof(ServiceLifetime)
            });

    /// <summary>
    /// Same lookup for AddDbContextPool, selecting the two-type-parameter overload that takes the
    /// provider-aware options action and an int pool size.
    /// </summary>
    private static readonly MethodInfo AddDbContextPoolMethod =
        typeof(EntityFrameworkServiceCollectionExtensions).GetMethod(
            nameof(EntityFrameworkServiceCollectionExtensions.AddDbContextPool), 2,
            new[]
            {
                typeof(IServiceCollection),
                typeof(Action<IServiceProvider, DbContextOptionsBuilder>),
                typeof(int)
            });

    /// <summary>
    /// Adds DbContext to the ServiceCollection with additional operations.
    /// </summary>
    /// <param name="serviceCollection">Service Collection.</param>
    /// <param name="providerType">Provider type.</param>
    /// <param name="connectionString">Connection string.</param>
    /// <param name="interfaceType">Interface type.</param>
    /// <param name="implementationType">Implementation type.</param>
    /// <param name="optionsAction">Options action.</param>
    /// <param name="modelAction">Model action.</param>
    /// <param name="contextLifetime">ContextLifetime.</param>
    /// <param name="optionsLifetime">OptionsLifetime.</param>
    /// <returns>IServiceCollection.</returns>
    public static IServiceCollection AddDbContext(this IServiceCollection serviceCollection,
        HbmProviderType providerType, string connectionString, Type interfaceType, Type implementationType,
        Action<IServiceProvider, DbContextOptionsBuilder>? optionsAction = null,
        Action<ModelBuilder>? modelAction = null,
        ServiceLifetime contextLifetime = ServiceLifetime.Scoped,
        ServiceLifetime optionsLifetime = ServiceLifetime.Scoped)
    {
        // The options action resolves every registered IInterceptor when options are built, so
        // these registrations must be in the collection before the provider is built.
        AddInterceptors(serviceCollection);
        AddServices(serviceCollection);

        // Only PostgreSQL gets a data source. It is registered with the implementation type as its
        // key, so each context type has its own entry, and Build receives the context types and
        // the model action.
        if (providerType == HbmProviderType.PostgreSQL)
            serviceCollection.AddNpgsqlDataSource(connectionString,
                npgsqlDataSourceBuilder =>
                    npgsqlDataSourceBuilder.Build(interfaceType, implementationType, modelAction), serviceKey: implementationType);

        // Delegate addition concatenates invocation lists: the platform configuration runs first,
        // then the caller's optionsAction, so later caller settings can override platform ones. A
        // null optionsAction leaves only the platform action.
        Action<IServiceProvider, DbContextOptionsBuilder> newOptionsAction =
            GetOptionsAction(providerType, connectionString, modelAction) + optionsAction;

        // Closes the generic method over the runtime context types and invokes it statically with
        // a null target; a type that breaks the method's generic constraints makes
        // MakeGenericMethod throw.
        AddDbContextMethod.MakeGenericMethod(interfaceType, implementationType)
            .Invoke(null, [serviceCollection, newOptionsAction, contextLifetime, optionsLifetime]);

        return serviceCollection;
    }

    /// <summary>
    /// Adds Scoped DbContext to the ServiceCollection with additional operations.
    /// </summary>
    /// <param name="serviceCollection">Service Collection.</param>
    /// <param name="providerType">Provider type.</param>
    /// <param name="connectionString">Connection string.</param>
    /// <param name="interfaceType">Interface type.</param>
    /// <param name="implementationType">Implementation type.</param>
    /// <param name="optionsAction">Options action.</param>
    /// <param name="modelAction">Model action.</param>
    /// <param name="interfaceTypes">Interface types.</param>
    /// <returns>IServiceCollection.</returns>
    public static IServiceCollection AddDbContextScoped(
        this IServiceCollection serviceCollection, HbmProviderType providerType, string connectionString,
        Type interfaceType, Type implementationType,
        Action<IServiceProvider, DbContextOptionsBuilder>? optionsAction = null,
        Action<ModelBuilder>? modelAction = null,
        params Type[] interfaceTypes)
    {
        // Registers the context with the default Scoped lifetime for both the context and its
        // options.
        serviceCollection.AddDbContext(providerType, connectionString, interfaceType, implementationType,
            optionsAction, modelAction);

        // Maps each extra interface to the same scoped instance resolved through interfaceType.
        // The primary interface is skipped, as is any interface the implementation does not
        // implement. For example, with {IA, IB, IPrimary} where the context implements only IA, IA
        // alone is added.
        foreach (var item in interfaceTypes.Where(i => i != interfaceType).Where(implementationType.IsAssignableTo))
            serviceCollection.AddScoped(item, serviceProvider => serviceProvider.GetService(interfaceType)!);

        return serviceCollection;
    }

    /// <summary>
    /// Adds DbContext Pool to the ServiceCollection with additional operations.
    /// </summary>
    /// <param name="serviceCollection">Service Collection.</param>
    /// <param name="providerType">Provider type.</param>
    /// <param name="connectionString">Connection string.</param>
    /// <param name="interfaceType">Interface type.</param>
    /// <param name="implementationType">Implementation type.</param>
    /// <param name="optionsAction">Options action.</param>
    /// <param name="modelAction">Model action.</param>
    /// <param name="poolSize">Pool size.</param>
    /// <returns>IServiceCollection.</returns>
    public static IServiceCollection AddDbContextPool(this IServiceCollection serviceCollection,
        HbmProviderType providerType, string connectionString, Type interfaceType, Type implementationType,
        Action<IServiceProvider, DbContextOptionsBuilder>? optionsAction = null,
        Action<ModelBuilder>? modelAction = null, int poolSize = 128)
    {
        // Mirrors AddDbContext, except that it registers a pool of poolSize contexts (128 by
        // default) instead of using explicit lifetimes.
        AddInterceptors(serviceCollection);
        AddServices(serviceCollection);

        if (providerType == HbmProviderType.PostgreSQL)
            serviceCollection.AddNpgsqlDataSource(connectionString,
                npgsqlDataSourceBuilder =>
                    npgsqlDataSourceBuilder.Build(interfaceType, implementationType, modelAction), serviceKey: implementationType);

        Action<IServiceProvider, DbContextOptionsBuilder> newOptionsAction =
            GetOptionsAction(providerType, connectionString, modelAction) + optionsAction;

        AddDbContextPoolMethod.MakeGenericMethod(interfaceType, implementationType)
            .Invoke(null, [serviceCollection, newOptionsAction, poolSize]);

        return serviceCollection;
    }

    /// <summary>
    /// The returned callback runs whenever EF Core builds options for the context, not when this
    /// method is called.
    /// </summary>
    private static Action<IServiceProvider, DbContextOptionsBuilder> GetOptionsAction(HbmProviderType providerType,
        string connectionString, Action<ModelBuilder>? modelAction)
    {
        return (serviceProvider, optionsBuilder) =>
        {
            // The ProviderType and ConnectionString annotations are applied before the caller's
            // modelAction, which can therefore read or overwrite them.
            Action<ModelBuilder> newModelAction = GetModelAction(providerType, connectionString) + modelAction;

            optionsBuilder.UseModelAction(newModelAction);

            // Ignores EF Core's ManyServiceProvidersCreatedWarning event, so it is neither logged
            // nor raised for these contexts.
            optionsBuilder
                .ConfigureWarnings(x => { x.Ignore(CoreEventId.ManyServiceProvidersCreatedWarning); });

            // Provider-specific setup runs first; EF Core's query compiler and model customizer
            // are then replaced with the platform types.
            optionsBuilder.UseProvider(serviceProvider, providerType, connectionString);
            optionsBuilder.ReplaceService<IQueryCompiler, ChangeQueryCompiler>();
            optionsBuilder.ReplaceService<IModelCustomizer, PlatformModelCustomizer>();

            // Attaches every IInterceptor registered in the container, including those added by
            // AddInterceptors.
            optionsBuilder.AddInterceptors(serviceProvider.GetServices<IInterceptor>());

            optionsBuilder.AddRowNumberSupport(true);
        };
    }

    /// <summary>
    /// The returned model action stores the provider type and connection string as model
    /// annotations under the keys ProviderType and ConnectionString.
    /// </summary>
    internal static Action<ModelBuilder> GetModelAction(HbmProviderType providerType, string connectionString)
    {
        return modelBuilder =>
        {
            modelBuilder.Model.SetAnnotation("ProviderType", providerType);
            modelBuilder.Model.SetAnnotation("ConnectionString", connectionString);
        };
    }

    /// <summary>
    /// Adds DbContext to the ServiceCollection with additional operations.
    /// </summary>
    /// <param name="serviceCollection">Service Collection.</param>
    /// <param name="options">ContextOptions.</param>
    /// <param name="optionsAction">Options action.</param>
    /// <param name="modelAction">Model action.</param>
    /// <returns>IServiceCollection.</returns>
    public static IServiceCollection AddDbContext(
        this IServiceCollection serviceCollection, ContextOptions options,
        Action<IServiceProvider, DbContextOptionsBuilder>? optionsAction = null,
        Action<ModelBuilder>? modelAction = null)
    {
        // Both names must resolve through Type.GetType. With throwOnError, an unknown name throws
        // here instead of yielding null. Types outside the calling or core assembly need
        // assembly-qualified names.
        var interfaceType = Type.GetType(options.InterfaceTypeName, throwOnError: true)!;
        var implementationType = Type.GetType(options.ImplementationTypeName, throwOnError: true)!;

        // Optional settings are appended to the caller's optionsAction only when set, so they run
        // after it.
        if (options.UseProviderNaming != null)
            optionsAction += (_, builder) => builder.UseProviderNaming(options.UseProviderNaming.Value);

        if (options.CommandTimeout != null)
            optionsAction += (_, builder) => builder.WithCommandTimeout(options.CommandTimeout.Value);

        // A PoolSize always wins; otherwise a Scoped lifetime with at least one extra interface
        // name uses AddDbContextScoped; otherwise the plain overload is used with the configured
        // lifetimes. For example, PoolSize 64 pools 64 contexts even when InterfaceTypeNames is
        // set.
        if (options.PoolSize != null)
            serviceCollection.AddDbContextPool(options.ProviderType, options.ConnectionString, interfaceType,
                implementationType, optionsAction,
                modelAction, options.PoolSize.Value);
        else if (options.ContextLifetime == ServiceLifetime.Scoped && options.InterfaceTypeNames != null &&
                 options.InterfaceTypeNames.Any())
        {
            // Every extra name must resolve or this line throws; names the implementation does not
            // implement are filtered out later.
            var interfaceTypes = options.InterfaceTypeNames.Select(s => Type.GetType(s, throwOnError: true)).ToArray();

            serviceCollection.AddDbContextScoped(options.ProviderType, options.ConnectionString,
                interfaceType!, implementationType,
                optionsAction, modelAction, interfaceTypes!);
        }
        else
            serviceCollection.AddDbContext(options.ProviderType, options.ConnectionString,
                interfaceType!, implementationType,
                optionsAction, modelAction, options.ContextLifetime, options.OptionsLifetime);

        return serviceCollection;
    }

    /// <summary>
    /// Try variants keep any registration already present. The open generic Reference&lt;&gt; makes
    /// every Reference&lt;T&gt; resolvable once per scope, which ServiceScopeExtensions depends on.
    /// </summary>
    private static void AddServices(IServiceCollection serviceCollection)
    {
        serviceCollection.TryAddScoped(typeof(Reference<>));
        serviceCollection.TryAddScoped<IMigrationNameGenerator, MigrationNameGenerator>();
        serviceCollection.TryAddScoped<IMigrationCodeGenerator, MigrationCodeGenerator>();
        serviceCollection.TryAddScoped<IMigrationAssemblyCompiler, MigrationAssemblyCompiler>();
        serviceCollection.TryAddSingleton(typeof(ITimeLogger<>), typeof(TimeLogger<>));
    }

    private static void AddInterceptors(IServiceCollection serviceCollection)
    {
        // TryAddEnumerable skips an interceptor whose implementation is already registered for
        // IInterceptor, so repeated context registrations do not attach it twice. The Transient
        // lifetime gives each options build fresh instances.
        serviceCollection.TryAddEnumerable(new ServiceDescriptor[]
        {
            ServiceDescriptor.Describe(typeof(IInterceptor), typeof(TvpParameterNormalizationInterceptor),
                ServiceLifetime.Transient),
            ServiceDescriptor.Describe(typeof(IInterceptor), typeof(OracleTvpCrossApplyHintInterceptor),
                ServiceLifetime.Transient),
            ServiceDescriptor.Describe(typeof(IInterceptor), typeof(LongConnectionInterceptor),
                ServiceLifetime.Transient),
            ServiceDescriptor.Describe(typeof(IInterceptor), typeof(LongCommandInterceptor),
                ServiceLifetime.Transient),
            ServiceDescriptor.Describe(typeof(IInterceptor), typeof(SensitiveLogCommandInterceptor),
                ServiceLifetime.Transient),
        });
    }
}
