/*
 * Carries the feature flags set by the builder extensions and turns them into service
 * registrations when EF Core builds its internal service provider. ApplyServices always registers
 * the extension instance, a queryable translating visitor factory, a default TVP query provider
 * and a reverse-engineer provider factory. It adds other services only for flags that are set.
 * Info is created once in the constructor, and Validate accepts any options.
 */
using System;

using Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Query.Internal;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Scaffolding;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Thinktecture.EntityFrameworkCore.Query;
using Thinktecture.EntityFrameworkCore.Query.ExpressionTranslators;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Infrastructure;

public class SqlServerDbContextOptionsExtension : DbContextOptionsExtension
{
    public SqlServerTvpType TvpType { get; set; }

    public SqlServerDbContextOptionsExtension()
    {
        Info = new DbContextOptionsExtensionInfoEx(this);
    }
    
    public override void ApplyServices(IServiceCollection services)
    {
        // Registering the instance itself lets services inject it and read its flags; TryAdd keeps
        // an instance that is already registered.
        services.TryAddSingleton(this);

        // Plain AddScoped adds this factory even when another implementation is already
        // registered.
        services.AddScoped<IQueryableMethodTranslatingExpressionVisitorFactory, ThinktectureSqlServerQueryableMethodTranslatingExpressionVisitorFactory>();

        if (WindowFunctionsSupportEnabled)
        {
            services.AddScoped<IMethodCallTranslatorPlugin, SqlServerMethodCallTranslatorPlugin>();
            services.AddScoped<IEvaluatableExpressionFilterPlugin, WindowFunctionEvaluatableExpressionFilterPlugin>();
            services.AddScoped<IQuerySqlGeneratorFactory, ThinktectureSqlServerQuerySqlGeneratorFactory>();
            services.AddScoped<IRelationalParameterBasedSqlProcessorFactory, ThinktectureSqlServerParameterBasedSqlProcessorFactory>();
        }

        if (StringComparerSupport)
        {
            services.AddScoped<IMethodCallTranslatorProvider, SqlServerMethodCallTranslatorProviderEx>();
        }

        
        if (TvpOperationsSupport)
        {
            // Only three TVP types are handled; any other value fails here when the service
            // provider is built.
            switch (TvpType)
            {
                case SqlServerTvpType.DataTable:
                    services.AddSingleton<ITvpParameterFactory, SqlServerTvpDataTableParameterFactory>();
                    break;
                case SqlServerTvpType.DataReader:
                    services.AddSingleton<ITvpParameterFactory, SqlServerTvpDataReaderParameterFactory>();
                    break;
                // The pooled type registers its own query provider as ITvpQueryProvider before the
                // defaults below, so the TryAdd calls further down leave it in place.
                case SqlServerTvpType.PooledDataTable:
                    services.AddSingleton<ITvpParameterFactory, SqlServerTableValuedParameterFactory>();
                    services.TryAddScoped<SqlServerTableValuedParameterQueryProvider>();
                    // Forwarding to the concrete registration means the interface and the concrete
                    // type resolve to the same scoped instance.
                    services.TryAddScoped<ITvpQueryProvider>(provider => provider.GetRequiredService<SqlServerTableValuedParameterQueryProvider>());
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        // The default TVP query provider is used only when no provider was registered above.
        services.TryAddScoped<SqlServerTvpQueryProvider>();
        services.TryAddScoped<ITvpQueryProvider>(provider => provider.GetRequiredService<SqlServerTvpQueryProvider>());
        
        services.TryAddSingleton<SqlServerReverseEngineerServiceProviderFactory>();
        services.TryAddSingleton<IReverseEngineerServiceProviderFactory>(provider => provider.GetRequiredService<SqlServerReverseEngineerServiceProviderFactory>());

        base.ApplyServices(services);
    }

    public override void Validate(IDbContextOptions options)
    {
    }
    
    /// <summary>
    /// Assigned once in the constructor and never replaced.
    /// </summary>
    public override DbContextOptionsExtensionInfo Info { get;  }
}
