/*
 * Oracle migrator that seeds data after migrating and builds each migration's up SQL through a
 * GenerateUpSql extension. Migrate and MigrateAsync run the base migration first and only then
 * call Seed or SeedAsync on the current DbContext, so seeding works against the migrated schema.
 * The constructor keeps its own references to five of the services it passes to the base class.
 * These are exactly the ones GenerateUpSql needs: context, raw command builder, history
 * repository, SQL generator and command logger.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;

using Oracle.EntityFrameworkCore.Migrations.Internal;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Migrations
{
  public class OracleMigratorEx : OracleMigrator, ITypeManager
  {
    /// <summary>
    /// Held so both seeding and GenerateUpSql can reach the active DbContext.
    /// </summary>
    private readonly ICurrentDbContext _currentContext;
    private readonly IRawSqlCommandBuilder _rawSqlCommandBuilder;
    private readonly IHistoryRepository _historyRepository;
    private readonly IMigrationsSqlGenerator _migrationsSqlGenerator;
    private readonly IRelationalCommandDiagnosticsLogger _commandLogger;

    public OracleMigratorEx(IMigrationsAssembly migrationsAssembly,
                            IHistoryRepository historyRepository, //use base here on purpose
                            IDatabaseCreator databaseCreator,
                            IMigrationsSqlGenerator migrationsSqlGenerator,
                            IRawSqlCommandBuilder rawSqlCommandBuilder,
                            IMigrationCommandExecutor migrationCommandExecutor,
                            IRelationalConnection connection,
                            ISqlGenerationHelper sqlGenerationHelper,
                            ICurrentDbContext currentContext,
                            IModelRuntimeInitializer modelRuntimeInitializer,
                            IDiagnosticsLogger<DbLoggerCategory.Migrations> logger,
                            IRelationalCommandDiagnosticsLogger commandLogger,
                            IDatabaseProvider databaseProvider,
                            IMigrationsModelDiffer migrationsModelDiffer,
                            IDesignTimeModel designTimeModel,
                            IDbContextOptions contextOptions,
                            IExecutionStrategy executionStrategy)
      : base(migrationsAssembly,
             historyRepository,
             databaseCreator,
             migrationsSqlGenerator,
             rawSqlCommandBuilder,
             migrationCommandExecutor,
             connection,
             sqlGenerationHelper,
             currentContext,
             modelRuntimeInitializer,
             logger,
             commandLogger,
             databaseProvider,
             migrationsModelDiffer,
             designTimeModel,
             contextOptions,
             executionStrategy)
    {
      _currentContext = currentContext;
      _commandLogger = commandLogger;
      // Whatever the container registers as IHistoryRepository is the instance handed on to
      // GenerateUpSql.
      _historyRepository = historyRepository;
      _migrationsSqlGenerator = migrationsSqlGenerator;
      _rawSqlCommandBuilder = rawSqlCommandBuilder;
    }


    public override void Migrate(string? targetMigration = null)
    {
      base.Migrate(targetMigration);
      // Runs only after base.Migrate returns. If migrating throws, no seeding happens.
      _currentContext.Context.Seed();
    }

    public override async Task MigrateAsync(string? targetMigration = null, CancellationToken cancellationToken = default)
    {
      await base.MigrateAsync(targetMigration, cancellationToken);
      // The cancellation token flows into seeding as well as into migrating.
      await _currentContext.Context.SeedAsync(cancellationToken);
    }

    protected override IReadOnlyList<MigrationCommand> GenerateUpSql(Migration migration, MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
      // Replaces the base up-SQL generation with the extension method. The method receives the
      // migration, the options and the stored services, and its result is used as this migration's
      // command list.
      return this.GenerateUpSql(migration, options, _currentContext, _rawSqlCommandBuilder, _historyRepository, _migrationsSqlGenerator, _commandLogger);
    }
  }
}
