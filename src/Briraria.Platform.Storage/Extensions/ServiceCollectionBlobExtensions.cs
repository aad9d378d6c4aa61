/*
 * Registers the default blob storage services: data protection, the blob API and its processor
 * factory, uploaders for stream, URI and handle sources, and one processor per storage kind.
 * Because almost every registration uses `TryAdd`, a service registered earlier keeps its
 * implementation. Database processors are registered as concrete singletons and then exposed as
 * keyed `BlobApiProcessor<DbUri>` entries, one per provider type. The unkeyed
 * `BlobApiProcessor<DbUri>` is `BlobApiDbProcessorWrapper`. The handle uploader and the stream
 * accessor are scoped, so they must be resolved from a scope.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.BlobApiProcessors;
using Briraria.Platform.Storage.Blob.BlobApiProcessors.DbProcessors;
using Briraria.Platform.Storage.Blob.BlobUris;
using Briraria.Platform.Storage.Blob.HandleSources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace Briraria.Platform.Storage.Extensions
{
   public static class ServiceCollectionBlobExtensions
   {
      [ExcludeFromCodeCoverage]
      public static void AddDefaultBlobServices(this IServiceCollection services)
      {
         services.AddDataProtection();
         services.TryAddSingleton<BlobApiJsonWebToken>();
         services.TryAddSingleton<IBlobApiProcessorFactory, BlobApiProcessorFactory>();
         services.TryAddSingleton<IBlobApi, BlobApi>();

         services.TryAddSingleton<IBlobUploaderService<StreamSource>, StreamBlobUploaderService>();
         services.TryAddSingleton<IBlobUploaderService<BlobUriSource>, BlobUriBlobUploaderService>();
         services.TryAddScoped<IBlobUploaderService<HandleSource>, HandleBlobUploaderService>();
         services.TryAddScoped<IHandleStreamAccessor, HandleStreamAccessorBase>();

         services.TryAddSingleton<BlobApiNpgsqlProcessor>();
         services.TryAddSingleton<BlobApiOracleProcessor>();
         services.TryAddSingleton<BlobApiSqlProcessor>();
         services.TryAddSingleton<BlobApiFileSystemProcessor>();
         services.TryAddSingleton<BlobApiHttpWebProcessor>();
         // Each keyed entry forwards to the concrete singleton registered above, so resolving by
         // key or by concrete type gives the same instance.
         services.TryAddKeyedSingleton<BlobApiProcessor<DbUri>>(HbmProviderType.Npgsql, static (sp, key) => sp.GetRequiredService<BlobApiNpgsqlProcessor>());
         services.TryAddKeyedSingleton<BlobApiProcessor<DbUri>>(HbmProviderType.OracleDataAccess, static (sp, key) => sp.GetRequiredService<BlobApiOracleProcessor>());
         services.TryAddKeyedSingleton<BlobApiProcessor<DbUri>>(HbmProviderType.SqlClient, static (sp, key) => sp.GetRequiredService<BlobApiSqlProcessor>());
         // Unkeyed resolution of the database processor gets the wrapper, not any
         // provider-specific processor.
         services.TryAddSingleton<BlobApiProcessor<DbUri>, BlobApiDbProcessorWrapper>();
         services.TryAddSingleton<BlobApiProcessor<FileSystemUri>>(static sp => sp.GetRequiredService<BlobApiFileSystemProcessor>());
         services.TryAddSingleton<BlobApiProcessor<HttpWebUri>>(static sp => sp.GetRequiredService<BlobApiHttpWebProcessor>());
         services.AddHttpClient();
      }
   }
}
