/*
 * Extends the Npgsql migrations SQL generator so that it appends the operations produced by
 * MigrationOperationGenerator for the Npgsql provider type. A flag decides whether that extra step
 * runs.
 */
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Migrations;

public class NpgsqlMigrationsSqlGeneratorEx : NpgsqlMigrationsSqlGenerator, IMigrationsSqlGeneratorEx
{
   public NpgsqlMigrationsSqlGeneratorEx(
      MigrationsSqlGeneratorDependencies dependencies,
      INpgsqlSingletonOptions npgsqlSingletonOptions)
      : base(dependencies, npgsqlSingletonOptions)
   {
   }

   public override IReadOnlyList<MigrationCommand> Generate(
      IReadOnlyList<MigrationOperation> operations,
      IModel? model = null,
      MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
   {
      // The extra operations follow the given ones in one list, so base.Generate turns them into
      // commands after the original operations.
      return base.Generate(operations.Concat(MigrationOperationGenerator.Generate(operations, model, HbmProviderType.Npgsql)).ToList(), model, options);
   }

   public IReadOnlyList<MigrationCommand> Generate(
      bool allowDestructiveChanges,
      IReadOnlyList<MigrationOperation> operations,
      IModel? model = null,
      MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
   {
      // True takes the extended overload above; false calls base directly and skips the appended
      // operations.
      return allowDestructiveChanges
                ? Generate(operations, model, options)
                : base.Generate(operations, model, options);
   }
}
