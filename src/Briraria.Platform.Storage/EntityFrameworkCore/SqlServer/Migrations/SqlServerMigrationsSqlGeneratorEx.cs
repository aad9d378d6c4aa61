/*
 * Generates migration SQL after appending the extra operations that MigrationOperationGenerator
 * derives for SQL Server from the given operations and model. Through the interface overload, a
 * caller chooses whether those extra operations are added.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Update;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Migrations;

public class SqlServerMigrationsSqlGeneratorEx : Microsoft.EntityFrameworkCore.Migrations.SqlServerMigrationsSqlGenerator, IMigrationsSqlGeneratorEx
{
    public SqlServerMigrationsSqlGeneratorEx(MigrationsSqlGeneratorDependencies dependencies, ICommandBatchPreparer commandBatchPreparer)
        : base(dependencies, commandBatchPreparer)
    {
    }
    
    public override IReadOnlyList<MigrationCommand> Generate(IReadOnlyList<MigrationOperation> operations, IModel? model = null, MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        // The derived operations go after the originals; with 3 given and 2 derived, base receives
        // 5 in that order.
        return base.Generate(operations.Concat(MigrationOperationGenerator.Generate(operations, model, HbmProviderType.SqlServer)).ToList(), model, options);
    }

    #region IMigrationsSqlGeneratorEx implementation

    public IReadOnlyList<MigrationCommand> Generate(bool allowDestructiveChanges, IReadOnlyList<MigrationOperation> operations, IModel? model = null, MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        // When false, base.Generate is called directly, bypassing the override above, so no
        // derived operations are added.
        return allowDestructiveChanges
            ? Generate(operations, model, options)
            : base.Generate(operations, model, options);
    }

    #endregion
}
