/*
 * Carries the Oracle feature switches and turns them into EF Core services. ApplyServices
 * registers the extension itself and the Thinktecture queryable method translator factory. Next it
 * adds the services behind each enabled switch, and last the reverse engineer service provider
 * factory. When TVP support is on, TvpType picks one of three parameter factory and query provider
 * pairs.
 */
using System;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Query;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Scaffolding;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Oracle.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Thinktecture.EntityFrameworkCore.Query;
using Thinktecture.EntityFrameworkCore.Query.ExpressionTranslators;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Infrastructure
{
    public class OracleDbContextOptionsExtension : DbContextOptionsExtension
    {
        /// <summary>
        /// Read only when TVP operations support is on.
        /// </summary>
        public OracleTvpType TvpType { get; set; }

        public OracleDbContextOptionsExtension()
        {
            // Info is built once here around this instance and served by the get-only property.
            Info = new DbContextOptionsExtensionInfoEx(this);
        }

        public override void ApplyServices(IServiceCollection services)
        {
            // Registering the instance lets services resolve this extension and its switches.
            // TryAdd keeps an instance that is already registered.
            services.TryAddSingleton(this);

            // QueryableMethod to SqlExpression conversion
            services.AddScoped<IQueryableMethodTranslatingExpressionVisitorFactory, ThinktectureOracleQueryableMethodTranslatingExpressionVisitorFactory>();

            // AddScoped appends a registration each time, and resolving a single service returns
            // the last one registered. Registration order against other extensions therefore
            // decides which SQL generator and processor factory is used.
            if (WindowFunctionsSupportEnabled)
            {
                services.AddScoped<IMethodCallTranslatorPlugin, OracleMethodCallTranslatorPlugin>();
                services.AddScoped<IEvaluatableExpressionFilterPlugin, WindowFunctionEvaluatableExpressionFilterPlugin>();
                services.AddScoped<IQuerySqlGeneratorFactory, ThinktectureOracleQuerySqlGeneratorFactory>();
                services.AddScoped<IRelationalParameterBasedSqlProcessorFactory, ThinktectureOracleParameterBasedSqlProcessorFactory>();
            }

            // String compare support adds its own method call translator provider with AddScoped,
            // under the same last-registration rule.
            if (StringComparerSupport)
            {
                services.AddScoped<IMethodCallTranslatorProvider, Query.Internal.OracleMethodCallTranslatorProviderEx>();
            }

            if (TvpOperationsSupport)
            {
                switch (TvpType)
                {
                    // The array variant adds its parameter factory as a singleton with
                    // AddSingleton and the query provider as scoped.
                    case OracleTvpType.KeyRecordArray:
                        services.AddSingleton<ITvpParameterFactory, OracleTvpParameterFactory>();
                        services.TryAddScoped<OracleTvpQueryProvider>();
                        // The interface resolves through the concrete registration, so both give
                        // the same instance within a scope.
                        services.TryAddScoped<ITvpQueryProvider>(provider => provider.GetRequiredService<OracleTvpQueryProvider>());
                        break;
                    // XML and JSON also need the number format provider. All their services are
                    // scoped and added with TryAdd, so an earlier registration of the same service
                    // type wins.
                    case OracleTvpType.Xml:
                        services.TryAddScoped<OracleNumberFormatProvider>();
                        services.TryAddScoped<IOracleNumberFormatProvider>(provider => provider.GetRequiredService<OracleNumberFormatProvider>());
                        services.TryAddScoped<OracleXmlTvpParameterFactory>();
                        services.TryAddScoped<ITvpParameterFactory>(provider => provider.GetRequiredService<OracleXmlTvpParameterFactory>());
                        services.TryAddScoped<OracleXmlTvpQueryProvider>();
                        services.TryAddScoped<ITvpQueryProvider>(provider => provider.GetRequiredService<OracleXmlTvpQueryProvider>());
                        break;
                    case OracleTvpType.Json:
                        services.TryAddScoped<OracleNumberFormatProvider>();
                        services.TryAddScoped<IOracleNumberFormatProvider>(provider => provider.GetRequiredService<OracleNumberFormatProvider>());
                        services.TryAddScoped<OracleJsonTvpParameterFactory>();
                        services.TryAddScoped<ITvpParameterFactory>(provider => provider.GetRequiredService<OracleJsonTvpParameterFactory>());
                        services.TryAddScoped<OracleJsonTvpQueryProvider>();
                        services.TryAddScoped<ITvpQueryProvider>(provider => provider.GetRequiredService<OracleJsonTvpQueryProvider>());
                        break;
                    default:
                        // Any other TvpType value throws, but only when TVP support is on.
                        throw new ArgumentOutOfRangeException();
                }
            }
            
            // The reverse engineer factory is registered whatever the switches, with the interface
            // forwarding to the concrete singleton.
            services.TryAddSingleton<OracleReverseEngineerServiceProviderFactory>();
            services.TryAddSingleton<IReverseEngineerServiceProviderFactory>(provider => provider.GetRequiredService<OracleReverseEngineerServiceProviderFactory>());
            base.ApplyServices(services);
        }

        /// <summary>
        /// No checks are made, so any combination of switches is accepted.
        /// </summary>
        public override void Validate(IDbContextOptions options)
        {

        }

        public override DbContextOptionsExtensionInfo Info { get; }
    }
}
