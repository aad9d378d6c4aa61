/*
 * Builds the service provider used to reverse-engineer a PostgreSQL database. It registers EF
 * Core's Npgsql and design-time services, plus the Npgsql type mapping, annotation, database model
 * and code generators. It also plugs in NpgsqlRelationalScaffoldingModelFactory, so generated code
 * omits the public schema. Each call to Create starts from a fresh ServiceCollection and returns a
 * new provider.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Design.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Diagnostics.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Scaffolding.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal;
using Microsoft.Extensions.DependencyInjection;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Scaffolding
{
    public class NpgsqlReverseEngineerServiceProviderFactory : IReverseEngineerServiceProviderFactory
    {
        public IServiceProvider Create()
        {
            IServiceCollection serviceCollection = new ServiceCollection()
                .AddEntityFrameworkNpgsql()
                .AddLogging()
                .AddEntityFrameworkDesignTimeServices()
                .AddSingleton<LoggingDefinitions, NpgsqlLoggingDefinitions>()
                .AddSingleton<IRelationalTypeMappingSource, NpgsqlTypeMappingSource>()
                .AddSingleton<IAnnotationCodeGenerator, NpgsqlAnnotationCodeGenerator>()
                .AddSingleton<IDatabaseModelFactory, NpgsqlDatabaseModelFactory>()
                .AddSingleton<IProviderConfigurationCodeGenerator, NpgsqlCodeGenerator>()
                .AddSingleton<IScaffoldingModelFactory, NpgsqlRelationalScaffoldingModelFactory>()
                .AddSingleton<ProviderCodeGeneratorDependencies>()
                .AddSingleton<AnnotationCodeGeneratorDependencies>();

            // The Npgsql design-time services configure the same collection after the explicit
            // registrations and before the build. Anything added to the collection after
            // BuildServiceProvider would not reach the returned provider.
            new NpgsqlDesignTimeServices().ConfigureDesignTimeServices(serviceCollection);
            return serviceCollection.BuildServiceProvider();
        }
    }
}
