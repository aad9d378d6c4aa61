/*
 * Migrator that runs EF Core's migration and then seeds the current context. Each migration's up
 * SQL is produced by a GenerateUpSql extension that also takes the context, raw SQL builder,
 * history repository, SQL generator and command logger. The constructor passes every dependency to
 * the base class and keeps the five that the override needs. When AddMigrationsSupport registered
 * the Ex services, the history repository and generator held here are those replacements.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Migrations;

public class SqlServerMigratorEx : Microsoft.EntityFrameworkCore.Migrations.Internal.Migrator, ITypeManager
{
    private readonly ICurrentDbContext _currentContext;
    private readonly IRawSqlCommandBuilder _rawSqlCommandBuilder;
    private readonly IHistoryRepository _historyRepository;
    private readonly IMigrationsSqlGenerator _migrationsSqlGenerator;
    private readonly IRelationalCommandDiagnosticsLogger _commandLogger;

    public SqlServerMigratorEx(IMigrationsAssembly migrationsAssembly, IHistoryRepository historyRepository,
        IDatabaseCreator databaseCreator, IMigrationsSqlGenerator migrationsSqlGenerator,
        IRawSqlCommandBuilder rawSqlCommandBuilder, IMigrationCommandExecutor migrationCommandExecutor,
        IRelationalConnection connection, ISqlGenerationHelper sqlGenerationHelper, ICurrentDbContext currentContext,
        IModelRuntimeInitializer modelRuntimeInitializer, IDiagnosticsLogger<DbLoggerCategory.Migrations> logger,
        IRelationalCommandDiagnosticsLogger commandLogger, IDatabaseProvider databaseProvider,
        IMigrationsModelDiffer migrationsModelDiffer, IDesignTimeModel designTimeModel, IDbContextOptions contextOptions,
        IExecutionStrategy executionStrategy)
        : base(migrationsAssembly, historyRepository, databaseCreator, migrationsSqlGenerator, rawSqlCommandBuilder,
            migrationCommandExecutor, connection, sqlGenerationHelper, currentContext, modelRuntimeInitializer, logger, commandLogger, databaseProvider,
            migrationsModelDiffer, designTimeModel, contextOptions, executionStrategy)
    {
        _currentContext = currentContext;
        _historyRepository = historyRepository;
        _migrationsSqlGenerator = migrationsSqlGenerator;
        _rawSqlCommandBuilder = rawSqlCommandBuilder;
        _commandLogger = commandLogger;
    }
    /// <summary>
    /// Seeding follows migration, so it sees the migrated schema; if the base migration throws,
    /// seeding does not run.
    /// </summary>
    public override void Migrate(string? targetMigration = null)
    {
        base.Migrate(targetMigration);

        _currentContext.Context.Seed();
    }
    
    public override async Task MigrateAsync(string? targetMigration = null, CancellationToken cancellationToken = default)
    {
        await base.MigrateAsync(targetMigration, cancellationToken);

        await _currentContext.Context.SeedAsync(cancellationToken);
    }

    /// <summary>
    /// The instance GenerateUpSql takes at most two arguments, so the seven-argument call binds to
    /// the extension method and not back to this override.
    /// </summary>
    protected override IReadOnlyList<MigrationCommand> GenerateUpSql(Microsoft.EntityFrameworkCore.Migrations.Migration migration, MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        return this.GenerateUpSql(migration, options, _currentContext,
            _rawSqlCommandBuilder, _historyRepository, _migrationsSqlGenerator, _commandLogger);
    }
}
