/*
 * Extends Oracle migration SQL generation. The standard Generate also runs the extra operations
 * that MigrationOperationGenerator derives for Oracle from the given operations and model. A
 * boolean overload chooses between this extended path and plain base generation.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Infrastructure.Internal;
using Oracle.EntityFrameworkCore.Migrations;
using System.Collections.Generic;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Migrations
{
  public class OracleMigrationsSqlGeneratorEx : OracleMigrationsSqlGenerator, IMigrationsSqlGeneratorEx
  {
    public OracleMigrationsSqlGeneratorEx(MigrationsSqlGeneratorDependencies dependencies, IOracleOptions options)
      : base(dependencies, options)
    {
    }

    public override IReadOnlyList<MigrationCommand> Generate(IReadOnlyList<MigrationOperation> operations,
                                                             IModel? model = null,
                                                             MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
      // Copies the input so the caller's list is not modified. The extra operations go after the
      // originals, so their SQL is produced last.
      var allOperations = new List<MigrationOperation>(operations);
      allOperations.AddRange(MigrationOperationGenerator.Generate(operations, model, HbmProviderType.Oracle));

      return base.Generate(allOperations, model, options);
    }

    public IReadOnlyList<MigrationCommand> Generate(bool allowDestructiveChanges,
                                                    IReadOnlyList<MigrationOperation> operations,
                                                    IModel? model = null,
                                                    MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
      // true goes through the override and adds the extra operations. false calls the base
      // generator directly, so only the given operations are turned into SQL.
      return allowDestructiveChanges
               ? Generate(operations, model, options)
               : base.Generate(operations, model, options);
    }
  }
}
