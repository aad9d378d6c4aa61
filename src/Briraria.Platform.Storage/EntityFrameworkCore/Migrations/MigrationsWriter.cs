/*
 * Turns migration steps into SQL text appended to the file named by MigrationContext.OutputSql
 * instead of executing them. Each protected step returns at once when that path is null or
 * whitespace. All text passes through WriteScriptAsync, which appends in call order, so the
 * caller's order of calls is the order of the script. TruncateOutputAsync is meant to run before
 * the others to empty the file. Database-creation commands come from the provider's non-public
 * CreateCreateOperations, invoked by reflection and left out when the method is not found.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public abstract class MigrationsWriter
{
    /// <summary>
    /// Used only to report a failed truncation.
    /// </summary>
    private readonly IDiagnosticsLogger<LoggerCategories.AutoMigration> _logger;
    
    protected MigrationsWriter(IDiagnosticsLogger<LoggerCategories.AutoMigration> logger)
    {
        _logger = logger;
    }

    protected async Task TruncateOutputAsync(MigrationContext migrationContext)
    {
        if (string.IsNullOrWhiteSpace(migrationContext.OutputSql))
        {
            return;
        }

        if (!File.Exists(migrationContext.OutputSql))
        {
            return;
        }

        try
        {
            // Deleting is tried first; if it throws, opening with FileMode.Truncate empties the
            // file instead, and only when that also fails is the error logged and rethrown.
            File.Delete(migrationContext.OutputSql);
        }
        catch (Exception)
        {
            try
            {
                // Opening in Truncate mode cuts the file to zero length; the stream is disposed
                // straight away.
                await using var _ = new FileStream(migrationContext.OutputSql, FileMode.Truncate);
            }
            catch (Exception ex)
            {
                _logger.Logger.LogError(ex.ToString());
                throw;
            }
        }
    }

    protected virtual async Task MigrateDatabaseAsync(
        DbContext db,
        MigrationContext migrationContext,
        MigrationsScaffolderDependencies dependencies,
        CancellationToken cancellationToken)
    {
        // Если генерим в файл и указано с генерировать в файл
        if (string.IsNullOrWhiteSpace(migrationContext.OutputSql))
        {
            return;
        }

        // The cast assumes a relational provider.
        var relationalDatabaseCreator = (RelationalDatabaseCreator)db.GetService<IDatabaseCreator>();

        // Without a history table the script must first create the database (if it is missing) and
        // then the history table.
        if (!await dependencies.HistoryRepository.ExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!await relationalDatabaseCreator.ExistsAsync(cancellationToken).ConfigureAwait(false))
            {
                // GetType() finds the method on the provider's concrete creator; the result is
                // null when that type has no such method.
                var methodInfo = relationalDatabaseCreator.GetType()
                    .GetMethod("CreateCreateOperations", BindingFlags.NonPublic | BindingFlags.Instance);


                if (methodInfo != null)
                {
                    var migrationCommands = (IReadOnlyList<MigrationCommand>)methodInfo.Invoke(relationalDatabaseCreator, null)!;

                    foreach (var migrationCommand in migrationCommands)
                    {
                        await WriteScriptAsync(migrationContext, migrationCommand.CommandText, cancellationToken);
                    }
                    
                    await WriteScriptAsync(migrationContext, "\n", cancellationToken);
                }
            }

            // The history table is created after the database so that its creation script has a
            // database to run in.
            await WriteScriptAsync(migrationContext, dependencies.HistoryRepository.GetCreateScript(), cancellationToken);
        }

        // The last applied id is the starting point, and null means the script starts from the
        // first migration. For example, applied A and declared A, B, C gives a script for B and C.
        var appliedMigrations = await dependencies.HistoryRepository.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false);

        var migrator = db.GetService<IMigrator>();

        await WriteScriptAsync(migrationContext, migrator.GenerateScript(appliedMigrations.LastOrDefault()?.MigrationId, null), cancellationToken);
        await WriteScriptAsync(migrationContext, "\n", cancellationToken);
    }
    
    /// <summary>
    /// Writes a from-scratch schema: database creation commands, then the full model script, then
    /// the history table.
    /// </summary>
    protected virtual async Task CreateDatabaseAsync(
        DbContext db,
        MigrationContext migrationContext,
        IHistoryRepository historyRepository,
        string migrationId,
        CancellationToken cancellationToken)
    {
        // Если генерим в файл и указано с генерировать в файл
        if (string.IsNullOrWhiteSpace(migrationContext.OutputSql))
        {
            return;
        }

        var relationalDatabaseCreator = (RelationalDatabaseCreator)db.GetService<IDatabaseCreator>();
        var methodInfo = relationalDatabaseCreator.GetType()
            .GetMethod("CreateCreateOperations", BindingFlags.NonPublic | BindingFlags.Instance);

        if (methodInfo != null)
        {
            var migrationCommands = (IReadOnlyList<MigrationCommand>)methodInfo.Invoke(relationalDatabaseCreator, null)!;

            foreach (var migrationCommand in migrationCommands)
            {
                await WriteScriptAsync(migrationContext, migrationCommand.CommandText, cancellationToken);
            }
            
            await WriteScriptAsync(migrationContext, "\n", cancellationToken);
        }

        await WriteScriptAsync(migrationContext, relationalDatabaseCreator.GenerateCreateScript(), cancellationToken);
        await WriteScriptAsync(migrationContext, "\n", cancellationToken);
        
        await WriteScriptAsync(migrationContext, historyRepository.GetCreateScript(), cancellationToken);
        await WriteScriptAsync(migrationContext, "\n", cancellationToken);
    }
    
    protected virtual async Task ExecuteMigrationOperationsAsync(
        DbContext db,
        MigrationContext migrationContext,
        IModel newModel,
        IHistoryRepository historyRepository,
        string migrationId,
        IReadOnlyList<MigrationOperation> operations,
        CancellationToken cancellationToken)
    {
        // Если генерим в файл и указано с генерировать в файл
        if (string.IsNullOrWhiteSpace(migrationContext.OutputSql))
        {
            return;
        }

        // Copying keeps the history-table operation out of the caller's list.
        var migrationOperations = operations.ToList();

        if (!await historyRepository.ExistsAsync(cancellationToken))
        {
            // The history table is created after the model operations, as raw SQL.
            migrationOperations.Add(
                new SqlOperation { Sql = historyRepository.GetCreateScript() });
        }

        // The cast requires the registered generator to implement IMigrationsSqlGeneratorEx, which
        // also takes the destructive-changes flag.
        var migrationsSqlGeneratorEx = (IMigrationsSqlGeneratorEx)db.GetService<IMigrationsSqlGenerator>();
        var migrationCommands = migrationsSqlGeneratorEx.Generate(
            migrationContext.AllowDestructiveChanges,
            migrationOperations, 
            newModel);

        foreach (var migrationCommand in migrationCommands)
        {
            // Oracle commands are each wrapped in line breaks, while for other providers the
            // command texts are appended back to back.
            if (db.Database.IsOracle())
            {
                await WriteScriptAsync(migrationContext, "\n", cancellationToken);
                await WriteScriptAsync(migrationContext, migrationCommand.CommandText, cancellationToken);
                await WriteScriptAsync(migrationContext, "\n", cancellationToken);
            }
            else
            {
                await WriteScriptAsync(migrationContext, migrationCommand.CommandText, cancellationToken);
            }
        }
        
        await WriteScriptAsync(migrationContext, "\n", cancellationToken);
    }
    
    protected virtual async Task WriteSnapshotSourceAsync(
        DbContext db,
        MigrationContext migrationContext,
        IHistoryRepository historyRepository,
        string migrationId,
        string snapshotSource,
        CancellationToken cancellationToken)
    {
        // Если генерим в файл и указано с генерировать в файл
        if (string.IsNullOrWhiteSpace(migrationContext.OutputSql))
        {
            return;
        }

        // The row holds the migration id, the model's product version (or "Unknown version") and
        // the compressed snapshot. ProcessAsync later reads it back through
        // ReadSnapshotSourceAsync.
        var insertQuery = historyRepository.GetInsertScript(new HistoryRowEx(
            migrationId,
            db.Model.GetProductVersion() ?? "Unknown version", 
            snapshotSource.CompressSnapshotSource()));

        await WriteScriptAsync(migrationContext, insertQuery, cancellationToken);
    }
    
    /// <summary>
    /// The single sink for all script text. It repeats the path check so direct calls honour it
    /// too; AppendAllTextAsync creates the file if it does not exist.
    /// </summary>
    private static async Task WriteScriptAsync(
        MigrationContext migrationContext, 
        string command,
        CancellationToken cancellationToken)
    {
        // Если генерим в файл и указано с генерировать в файл
        if (string.IsNullOrWhiteSpace(migrationContext.OutputSql))
        {
            return;
        }

        // Добавляем в файл
        await File.AppendAllTextAsync(migrationContext.OutputSql, command, cancellationToken);
    }
}
