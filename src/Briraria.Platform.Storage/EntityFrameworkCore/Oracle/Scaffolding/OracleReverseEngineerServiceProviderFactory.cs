/*
 * Builds a standalone service provider for Oracle reverse engineering. It registers the EF Oracle
 * provider, logging and design-time services, then Oracle's logging definitions, type mapping,
 * database model factory and code generators. Next it adds this project's
 * OracleRelationalScaffoldingModelFactory as the scaffolding model factory. Finally it lets
 * OracleDesignTimeServices add its registrations before building.
 */
using System;

using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Storage;

using Microsoft.Extensions.DependencyInjection;

using Oracle.EntityFrameworkCore.Design.Internal;
using Oracle.EntityFrameworkCore.Diagnostics.Internal;
using Oracle.EntityFrameworkCore.Scaffolding.Internal;
using Oracle.EntityFrameworkCore.Storage.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Scaffolding
{
  public class OracleReverseEngineerServiceProviderFactory : IReverseEngineerServiceProviderFactory
  {
    public IServiceProvider Create()
    {
      IServiceCollection serviceCollection = new ServiceCollection()
                                               .AddEntityFrameworkOracle()
                                               .AddLogging()
                                               .AddEntityFrameworkDesignTimeServices()
                                               .AddSingleton<LoggingDefinitions, OracleLoggingDefinitions>()
                                               .AddSingleton<IRelationalTypeMappingSource, OracleTypeMappingSource>()
                                               .AddSingleton<IScaffoldingModelFactory, OracleRelationalScaffoldingModelFactory>()
                                               .AddSingleton<IProviderConfigurationCodeGenerator, OracleCodeGenerator>()
                                               .AddSingleton<IDatabaseModelFactory, OracleDatabaseModelFactory>()
                                               .AddSingleton<IAnnotationCodeGenerator, OracleAnnotationCodeGenerator>()
                                               .AddSingleton<ProviderCodeGeneratorDependencies>()
                                               .AddSingleton<AnnotationCodeGeneratorDependencies>();

      // Applied to the same collection after all the AddSingleton calls and before building, so
      // its registrations end up in the provider.
      new OracleDesignTimeServices().ConfigureDesignTimeServices(serviceCollection);

      // Each call builds a new, independent provider.
      return serviceCollection.BuildServiceProvider();
    }
  }
}
