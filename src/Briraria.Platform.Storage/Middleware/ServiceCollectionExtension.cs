/*
 * Registers configured middleware and a pipeline factory for a middleware context type in the
 * dependency injection container. The non-generic overloads work out the closed context type, so
 * QueryContext<> with Order gives QueryContext<Order>, and call the generic
 * AddMiddleware<TContext> through reflection. The per-data-context overloads repeat that for every
 * entity type found by GetEntityTypes. The generic overload registers each active middleware type
 * as transient and adds a transient factory that, on every resolution, filters the uses through
 * IMiddlewareFilter, resolves the middleware and builds the pipeline in configured order.
 */
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Middleware;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Briraria.Platform.Storage.Middleware;

/// <summary>
///     Support for dependency builders
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// Reads MiddlewareOptions from the configuration section named by optionsKey; a missing
    /// section binds to null, which the called overload rejects with ArgumentNullException.
    /// </summary>
    public static IServiceCollection AddMiddleware<TContext>(this IServiceCollection collection,
        IConfiguration configuration, string optionsKey, bool isMutation, Type[] typeArguments)
    {
        var middlewareOptions = configuration.GetSection(optionsKey)
            .Get<MiddlewareOptions>();
        return AddMiddleware<TContext>(collection, middlewareOptions, isMutation, typeArguments);
    }

    /// <summary>
    /// Добавляет middleware в DI
    /// </summary>
    /// <param name="collection"></param>
    /// <param name="configuration"></param>
    /// <param name="optionsKey">Ключ описания конфигурации в файле конфигурации</param>
    /// <param name="middlewareContextType">Тип контекста выполнения</param>
    /// <param name="typeArguments">Типы аргументов для middleware</param>
    /// <returns></returns>
    public static IServiceCollection AddMiddleware(this IServiceCollection collection,
        IConfiguration configuration, string optionsKey, Type middlewareContextType, params Type[] typeArguments)
    {
        // Looks up the generic configuration-based overload by its exact parameter list, so it can
        // be closed over a context type known only at run time.
        var addMiddlewareMethod = typeof(ServiceCollectionExtension).GetMethod(nameof(AddMiddleware),
            new[] { typeof(IServiceCollection), typeof(IConfiguration), typeof(string), typeof(bool), typeof(Type[]) })!;
        // Only the non-generic MutationContext counts as a mutation. It is never closed, and
        // typeArguments are passed on to close its middleware instead.
        var isMutation = middlewareContextType == typeof(MutationContext);
        var contextType = middlewareContextType;
        // Any other generic context definition is closed with typeArguments; a non-generic one is
        // used as given.
        if ((middlewareContextType.IsGenericType))
        {
            if (!isMutation)
                contextType = middlewareContextType.MakeGenericType(typeArguments);
        }

        addMiddlewareMethod!.MakeGenericMethod(contextType)
            .Invoke(null, new object[] { collection, configuration, optionsKey, isMutation, typeArguments });

        return collection;
    }

    /// <summary>
    /// Добавляет middleware в DI для каждого из перечисленных в классе-контексте типов
    /// </summary>
    /// <param name="collection"></param>
    /// <param name="dataContextType">Класс-контекст данных</param>
    /// <param name="middlewareContextType">Middleware-контекст (например MutationContext or QueryContext)</param>
    /// <param name="configuration"></param>
    /// <param name="optionsKey">Ключ описания конфигурации в файле конфигурации</param>
    /// <returns></returns>
    public static IServiceCollection AddMiddleware(this IServiceCollection collection,
        Type dataContextType, Type middlewareContextType,
        IConfiguration configuration, string optionsKey)
    {
        // Each entity type gets its own registration call, so a data context exposing Order and
        // Customer yields separate QueryContext<Order> and QueryContext<Customer> pipelines.
        foreach (var type in dataContextType.GetEntityTypes())
            collection.AddMiddleware(configuration, optionsKey, middlewareContextType, type);

        return collection;
    }

    public static IServiceCollection AddMiddleware<TContext>(this IServiceCollection collection,
        MiddlewareOptions middlewareOptions, bool isMutation, Type[] typeArguments)
    {
        // The configuration-based overloads can pass a null binding result through to this point.
        if (middlewareOptions is null) throw new ArgumentNullException(nameof(middlewareOptions));

        // Inactive uses are dropped once here, and this array is also captured by the factory
        // below, so uses added to the options object later never reach the pipeline.
        var middlewareUses = middlewareOptions.Uses.Where(u => u.Active)
            .ToArray();

        foreach (var use in middlewareUses)
        {
            var middlewareType = use.GetMiddlewareType();
            var actualMiddlewareType = middlewareType;

            // Open generic middleware is closed here. For query contexts the context's own type
            // arguments are used, so QueryWare<> with QueryContext<Order> becomes
            // QueryWare<Order>; for mutations typeArguments are used. A generic middleware with
            // nothing to close it is registered unchanged.
            if (middlewareType.IsGenericType)
            {
                if (!isMutation)
                {
                    if (typeof(TContext).IsGenericType)
                        actualMiddlewareType =
                            middlewareType.MakeGenericType(typeof(TContext).GenericTypeArguments);
                }
                else
                {
                    if (typeArguments != null)
                        actualMiddlewareType = middlewareType.MakeGenericType(typeArguments);
                }
            }

            // Registering the closed type as itself lets the factory below resolve it by that
            // exact type.
            collection.AddTransient(actualMiddlewareType);
        }

        // TryAdd keeps any filter registered earlier, so MiddlewareFilter is only the fallback.
        collection.TryAddTransient<IMiddlewareFilter, MiddlewareFilter>();
        // The factory is transient, so each resolution re-applies the filter and gets fresh
        // middleware instances. Its service type is whatever Builder<TContext>.Build returns. A
        // second call for the same context adds another registration, and resolving a single
        // service then yields the later one.
        collection.AddTransient(serviceProvider =>
        {
            var middlewareFilter = serviceProvider.GetRequiredService<IMiddlewareFilter>();
            var middlewarePipeBuilder = new Builder<TContext>();
            // The filter decides on each resolution which active uses apply; the remaining uses
            // keep their configured order, which becomes the pipeline order.
            foreach (var use in middlewareUses.Where(u => middlewareFilter.CanUse(u)).ToArray())
            {
                var middlewareType = use.GetMiddlewareType();
                var actualMiddlewareType = middlewareType;

                // Repeats the closing rule above so that the lookup uses the same type that was
                // registered.
                if (middlewareType.IsGenericType)
                {
                    if (!isMutation)
                    {
                        if (typeof(TContext).IsGenericType)
                            actualMiddlewareType =
                                middlewareType.MakeGenericType(typeof(TContext).GenericTypeArguments);
                    }
                    else
                    {
                        if (typeArguments != null)
                            actualMiddlewareType = middlewareType.MakeGenericType(typeArguments);
                    }
                }

                // A use whose service is not registered or does not implement
                // IMiddleware<TContext> is skipped without error.
                if (serviceProvider.GetService(actualMiddlewareType) is IMiddleware<TContext> middleware)
                    middlewarePipeBuilder.Use(middleware);
            }

            return middlewarePipeBuilder.Build();
        });

        // TryAdd means that repeated calls for many entity types register these shared services
        // only once.
        collection.TryAddScoped<IMiddlewareContextFactory, MiddlewareContextFactory>();
        collection.TryAddTransient<IChangeTrackerIndex, ChangeTrackerIndexDefault>();

        return collection;
    }

    public static IServiceCollection AddMiddleware(this IServiceCollection collection,
        MiddlewareOptions middlewareOptions,
        Type middlewareContextType, params Type[] typeArguments)
    {
        var addMiddlewareMethod = typeof(ServiceCollectionExtension).GetMethod(nameof(AddMiddleware),
            new[] { typeof(IServiceCollection), typeof(MiddlewareOptions), typeof(bool), typeof(Type[]) })!;
        // Same closing rule as the configuration-based overload, applied to options that are
        // already bound.
        var isMutation = middlewareContextType == typeof(MutationContext);
        var contextType = middlewareContextType;
        if ((middlewareContextType.IsGenericType))
        {
            if (!isMutation)
                contextType = middlewareContextType.MakeGenericType(typeArguments);
        }

        addMiddlewareMethod!.MakeGenericMethod(contextType)
            .Invoke(null, new object[] { collection, middlewareOptions, isMutation, typeArguments });

        return collection;
    }

    public static IServiceCollection AddMiddleware(this IServiceCollection collection,
        Type dataContextType, Type middlewareContextType,
        MiddlewareOptions middlewareOptions)
    {
        foreach (var type in dataContextType.GetEntityTypes())
            collection.AddMiddleware(middlewareOptions, middlewareContextType, type);

        return collection;
    }
}
