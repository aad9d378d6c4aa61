/*
 * Registers this library's query, TVP and scaffolding services for the Npgsql provider on an EF
 * Core service collection, turning service groups on by three feature flags read inside
 * ApplyServices. EF Core calls ApplyServices when it builds its internal service provider. The
 * queryable visitor factory and the reverse-engineer factory are registered in every case, and the
 * other groups only when their flag is set.
 */
using System.Diagnostics.CodeAnalysis;
using Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Query;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Query.Internal;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Scaffolding;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Thinktecture.EntityFrameworkCore.Query;
using Thinktecture.EntityFrameworkCore.Query.ExpressionTranslators;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Infrastructure;

public class NpgsqlDbContextOptionsExtension : DbContextOptionsExtension, IDbContextOptionsExtension
{
   public NpgsqlDbContextOptionsExtension()
   {
      Info = new DbContextOptionsExtensionInfoEx(this);
   }

   [SuppressMessage("ReSharper", "ReplaceWithSingleAssignment.False")]
   public override void ApplyServices(IServiceCollection services)
   {
      // TryAdd keeps any earlier registration of this extension type; otherwise this very instance
      // becomes the singleton that other services can resolve.
      services.TryAddSingleton(this);

      // This is plain AddScoped, not TryAdd, so it adds a further registration, and resolving the
      // single service takes the last one added.
      services.AddScoped<IQueryableMethodTranslatingExpressionVisitorFactory, ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitorFactory>();

      if (WindowFunctionsSupportEnabled)
      {
         services.AddScoped<IMethodCallTranslatorPlugin, NpgsqlMethodCallTranslatorPlugin>();
         services.AddScoped<IEvaluatableExpressionFilterPlugin, WindowFunctionEvaluatableExpressionFilterPlugin>();
         services.AddScoped<IQuerySqlGeneratorFactory, ThinktectureNpgsqlQuerySqlGeneratorFactory>();
         services.AddScoped<IRelationalParameterBasedSqlProcessorFactory, ThinktectureNpgsqlParameterBasedSqlProcessorFactory>();
      }

      if (StringComparerSupport)
      {
         services.AddScoped<IMethodCallTranslatorProvider, NpgsqlMethodCallTranslatorProviderEx>();
      }

      if (TvpOperationsSupport)
      {
         services.AddSingleton<ITvpParameterFactory, NpgsqlTvpParameterFactory>();
         services.TryAddScoped<NpgsqlTvpQueryProvider>();
         // The interface is forwarded to the concrete scoped registration, so both resolve to the
         // same instance within one scope.
         services.TryAddScoped<ITvpQueryProvider>(provider => provider.GetRequiredService<NpgsqlTvpQueryProvider>());
      }

      services.TryAddSingleton<NpgsqlReverseEngineerServiceProviderFactory>();
      // The same forwarding pattern as the TVP provider, at singleton lifetime.
      services.TryAddSingleton<IReverseEngineerServiceProviderFactory>(provider => provider.GetRequiredService<NpgsqlReverseEngineerServiceProviderFactory>());

      base.ApplyServices(services);
   }

   public override void Validate(IDbContextOptions options)
   {
      // nothing special to validate
   }

   public override DbContextOptionsExtensionInfo Info { get; }
}
