/*
 * Builds the dependency-injection container used to reverse-engineer a SQL Server database. It
 * wires EF Core's SQL Server and design-time services together and swaps in the dbo-stripping
 * scaffolding model factory. Each call to Create builds a new, independent service provider.
 */
using System;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.SqlServer.Design.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Diagnostics.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Scaffolding.Internal;
using Microsoft.EntityFrameworkCore.SqlServer.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Scaffolding;

public class SqlServerReverseEngineerServiceProviderFactory : IReverseEngineerServiceProviderFactory
{
    /// <inheritdoc />
    public IServiceProvider Create()
    {
        var services = new ServiceCollection()
            .AddEntityFrameworkSqlServer()
            .AddLogging()
            .AddEntityFrameworkDesignTimeServices();

        // Microsoft's container resolves a single service from its last registration, so these
        // AddSingleton calls take precedence over any earlier registration of the same service
        // type made by the extension methods above.
        services
            .AddSingleton<LoggingDefinitions, SqlServerLoggingDefinitions>()
            .AddSingleton<IRelationalTypeMappingSource, SqlServerTypeMappingSource>()
            .AddSingleton<IAnnotationCodeGenerator, SqlServerAnnotationCodeGenerator>()
            .AddSingleton<IDatabaseModelFactory, SqlServerDatabaseModelFactory>()
            .AddSingleton<IProviderConfigurationCodeGenerator, SqlServerCodeGenerator>()
            .AddSingleton<IScaffoldingModelFactory, SqlServerRelationalScaffoldingModelFactory>()
            .AddSingleton<ProviderCodeGeneratorDependencies>()
            .AddSingleton<AnnotationCodeGeneratorDependencies>();

        // Adds the provider's own design-time registrations last, before the container is built.
        new SqlServerDesignTimeServices().ConfigureDesignTimeServices(services);
        return services.BuildServiceProvider();
    }
}
