/*
 * Applies schema migrations to a DbContext by overriding the hook methods of MigrationsProcessor;
 * each override runs the base hook first and then does its own database work. MigrateAsync runs
 * ProcessAsync, reloads types through the migrator cast to ITypeManager, and then seeds. A
 * MigrationException is turned into the result it carries instead of being rethrown. The hooks run
 * a plain migrate, create a fresh database with its history row, execute generated operations with
 * history SQL appended, and store snapshot source.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations.Exceptions;
using Briraria.Platform.Storage.EntityFrameworkCore;
using Briraria.Platform.Common.Extensions;
using Briraria.Platform.Migrations.Abstractions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public sealed class MigrationsExecutor : MigrationsProcessor, IMigrationsExecutor
{
    private readonly ITypeManager _typeManager;

    public MigrationsExecutor(
        IDiagnosticsLogger<LoggerCategories.AutoMigration> logger,
        IMigrator migrator) : base(logger)
    {
        // The registered IMigrator must also implement ITypeManager, or this cast throws
        // InvalidCastException when the executor is constructed.
        _typeManager = (ITypeManager)migrator;
    }

    public async Task<MigrationResult> MigrateAsync(
        DbContext db,
        MigrationContext migrationContext,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await ProcessAsync(db, migrationContext, cancellationToken);

            // Types are reloaded before seeding. Both steps are skipped when ProcessAsync throws a
            // MigrationException, and other exception types propagate to the caller.
            _typeManager.ReloadTypes(db);

            await db.SeedAsync(cancellationToken: cancellationToken);

            return result;
        }
        catch (MigrationException e)
        {
            return e.Result;
        }
    }

    private string CreateInsertScript(DbContext db, IHistoryRepository historyRepository, string migrationId)
    {
        // If the model has no product version annotation, the history row is written with the
        // literal "Unknown version".
        return historyRepository.GetInsertScript(new HistoryRow(migrationId, db.Model.GetProductVersion() ?? "Unknown version"));
    }

    protected override async Task MigrateDatabaseAsync(
        DbContext db,
        MigrationContext migrationContext,
        MigrationsScaffolderDependencies dependencies,
        CancellationToken cancellationToken)
    {
        await base.MigrateDatabaseAsync(db, migrationContext, dependencies, cancellationToken);

        // The one-day timeout replaces the default command timeout so that long-running migration
        // commands are not cut off.
        db.Database.SetCommandTimeout(TimeSpan.FromDays(1));

        await db.Database.MigrateAsync(cancellationToken);
    }

    protected override async Task CreateDatabaseAsync(
        DbContext db,
        MigrationContext migrationContext,
        IHistoryRepository historyRepository,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await base.CreateDatabaseAsync(db, migrationContext, historyRepository, migrationId, cancellationToken);

        // EnsureCreatedAsync builds the schema from the model without a migrations history table.
        // The next two commands create that table and record migrationId, so the new database is
        // marked as already migrated.
        await db.Database.EnsureCreatedAsync(cancellationToken);

        await db.Database.ExecuteSqlRawAsync(historyRepository.GetCreateScript(), cancellationToken);

        await db.Database.ExecuteSqlRawAsync(CreateInsertScript(db, historyRepository, migrationId), cancellationToken);
    }

    protected override async Task ExecuteMigrationOperationsAsync(
        DbContext db,
        MigrationContext migrationContext,
        IModel newModel,
        IHistoryRepository historyRepository,
        string migrationId,
        IReadOnlyList<MigrationOperation> operations,
        CancellationToken cancellationToken)
    {
        await base.ExecuteMigrationOperationsAsync(db, migrationContext, newModel, historyRepository, migrationId,
            operations, cancellationToken);

        // The create-table SQL is added only when the history table is missing. It is appended
        // after the migration operations, so it runs after them in the same command list, followed
        // by the insert of migrationId.
        if (!await historyRepository.ExistsAsync(cancellationToken))
            operations.Add(new SqlOperation { Sql = historyRepository.GetCreateScript() });

        operations.Add(new SqlOperation() { Sql = CreateInsertScript(db, historyRepository, migrationId) });

        db.Database.SetCommandTimeout(TimeSpan.FromDays(1));

        // The generator is cast to IMigrationsSqlGeneratorEx so it receives the
        // AllowDestructiveChanges flag along with the operations.
        var commandList =
            ((IMigrationsSqlGeneratorEx)db.GetService<IMigrationsSqlGenerator>()).Generate(migrationContext.AllowDestructiveChanges, operations, newModel, MigrationsSqlGenerationOptions.Default);

        // The commands run on the context's own relational connection, which is also where the
        // one-day timeout was set.
        await db.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(commandList, db.GetService<IRelationalConnection>(), cancellationToken);
    }

    protected override async Task WriteSnapshotSourceAsync(
        DbContext db,
        MigrationContext migrationContext,
        IHistoryRepository historyRepository,
        string migrationId,
        string snapshotSource,
        CancellationToken cancellationToken)
    {
        await base.WriteSnapshotSourceAsync(db, migrationContext, historyRepository, migrationId, snapshotSource,
            cancellationToken);

        // The snapshot source is stored in the history repository, keyed by migrationId.
        await historyRepository.WriteSnapshotSourceAsync(db, snapshotSource, migrationId, cancellationToken);
    }
}
