/*
 * Registers Npgsql composite type mappings for the generic key record types of a DbContext model.
 * Build registers the context type through reflection in a temporary service provider and resolves
 * a context only to read its model. For each generic entity type whose CLR name starts with
 * "KeyRecord", it calls MapComposite with the name from GetTvpArrayTypeName. The provider and
 * context are disposed when Build returns and only the mappings on the builder remain, so Build
 * has to run before that builder creates its data source.
 */
using System;
using Briraria.Platform.Storage.EntityFrameworkCore.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.TvpOperations
{
    internal static class NpgsqlDataSourceBuilderExtensions
    {
        public static NpgsqlDataSourceBuilder Build(this NpgsqlDataSourceBuilder npgsqlDataSourceBuilder, Type serviceType, Type implementationType, Action<ModelBuilder> modelAction)
        {
            var services = new ServiceCollection().AddDbContext(serviceType, implementationType, modelAction);
            using var serviceProvider = services.BuildServiceProvider();
            using var context = (DbContext)serviceProvider.GetRequiredService(serviceType);

            foreach (var entityType in context.Model.GetEntityTypes())
            {
                var type = entityType.ClrType;
                // Non-generic entity types are skipped first. A closed generic such as
                // KeyRecord<int> has Type.Name "KeyRecord`1", which then passes the prefix test.
                if (type.GetGenericArguments().Length == 0)
                    continue;
                if (!type.Name.StartsWith("KeyRecord"))
                    continue;

                var typeName = type.GetTvpArrayTypeName();
                npgsqlDataSourceBuilder.MapComposite(type, typeName);
            }

            return npgsqlDataSourceBuilder;
        }

        private static IServiceCollection AddDbContext(this IServiceCollection services, Type serviceType, Type implementationType, Action<ModelBuilder>? modelAction)
        {
            // AddDbContext is invoked through reflection because the context types are only known
            // as Type values. Both the context and its options are registered as scoped.
            ServiceCollectionExtension.AddDbContextMethod.MakeGenericMethod(serviceType, implementationType).Invoke(null,
                new object[] {
                    services,
                    (IServiceProvider _, DbContextOptionsBuilder optionsBuilder) =>
                    {
                        optionsBuilder.ConfigureWarnings(x => { x.Ignore(RelationalEventId.ForeignKeyPropertiesMappedToUnrelatedTables); });
                        optionsBuilder.UseNpgsql(string.Empty);
                        optionsBuilder.ReplaceService<IModelCustomizer, PlatformModelCustomizer>();
                        // Delegate addition makes the platform's Npgsql model action run first and
                        // modelAction after it; a null modelAction leaves only the first.
                        optionsBuilder.UseModelAction(ServiceCollectionExtension.GetModelAction(Briraria.Platform.Metadata.HbmProviderType.Npgsql, string.Empty) + modelAction);
                    },
                    Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped,
                    Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped
                });
            return services;
        }
    }
}
