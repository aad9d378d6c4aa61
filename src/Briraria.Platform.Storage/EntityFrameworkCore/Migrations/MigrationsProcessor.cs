/*
 * Works out at startup how far the database lags behind the current EF Core model and reports the
 * outcome as a MigrationResult. The protected ProcessAsync compares migrations declared in the
 * migrations assembly with those recorded as applied. It then picks a baseline model: a snapshot
 * compiled from source stored in the history table, the assembly's own snapshot, or the live
 * database model. The private ProcessAsync diffs that baseline against the design-time model,
 * rejects destructive changes unless they are allowed, and emits SQL through the MigrationsWriter
 * base methods. Those methods only write when an output SQL path is set, and the output file is
 * cleared before any of this begins.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Briraria.Platform.Migrations.Abstractions;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations.Exceptions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public abstract class MigrationsProcessor : MigrationsWriter
{
    /// <summary>
    /// Kept here as well as passed to the base class, because the base field is private and this
    /// one feeds the design-time operation reporter.
    /// </summary>
    private readonly IDiagnosticsLogger<LoggerCategories.AutoMigration> _logger;
    
    protected MigrationsProcessor(IDiagnosticsLogger<LoggerCategories.AutoMigration> logger)
        : base(logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Часть статических миграций может быть проигнорирована в процессе функционирования приложения.
    /// Оставшиеся статические миграции и автоматические миграции применяются на этапе конфигурации приложения при каждом старте.
    /// </summary>
    protected async Task<MigrationResult> ProcessAsync(
        DbContext db,
        MigrationContext migrationContext,
        CancellationToken cancellationToken = default)
    {
        // Must run first, since every later writer call appends to the same file; without it
        // scripts from earlier starts would pile up.
        await TruncateOutputAsync(migrationContext);

        var migrationAssembly = db.GetService<IMigrationsAssembly>();
        // Resolves the design-time services this method relies on (history repository, id
        // generator, model differ, code generator), using the entry assembly as the startup
        // assembly.
        var dependencies = GetMigrationsScaffolderDependencies(db, migrationAssembly.Assembly, Assembly.GetEntryAssembly(), _logger);
        // Stays the result when there are no pending migrations and no model differences.
        var migrationResult = MigrationResult.SkipCurrent;
        
        var declaredMigrations = db.Database.GetMigrations().ToArray();
        var appliedMigrations = (await db.Database.GetAppliedMigrationsAsync(cancellationToken)).ToList();
        // True when at least one migration in the assembly has no row in the history table.
        var hasUnappliedMigrations = declaredMigrations.Except(appliedMigrations).Any();
        
        // An applied id missing from the assembly was created at runtime. For example, declared
        // {A, B} and applied {A, B, Auto1, Auto2} leave Auto2 as the latest such migration.
        var devMigration = appliedMigrations.Except(declaredMigrations).LastOrDefault();
        ModelSnapshot? modelSnapshot = null;

        if (devMigration is not null)
        {
            if (hasUnappliedMigrations)
            {
                // Once runtime migrations exist, newly added static migrations cannot be slotted
                // in before them, so processing stops here.
                throw new AssemblyMigrationsPendingException("После применения автоматических миграций, в миграционную сборку были добавлены новые статические миграции.\nИх следует применить отдельно.");
            }

            // Существуют миграции, которые были созданы в процессе функционирования приложения 
            // (автоматические миграции или миграции, созданные разработчиком в среде разработки, разработанные на dev стендах).
            // Их код не созданы и не рекомендуется добавлять в миграционную сборку.

            if (!migrationContext.UseDatabaseModel)
            {
                // The snapshot source stored with the history row becomes the baseline, so the
                // diff starts from the last runtime migration rather than from the assembly
                // snapshot.
                var snapshotSource = await dependencies.HistoryRepository.ReadSnapshotSourceAsync(cancellationToken);

                // CreateSnapshotSource names the snapshot class Migration_{id}, so source that
                // does not contain the id cannot belong to this migration.
                if (snapshotSource is null || !snapshotSource.Contains(devMigration))
                {
                    // Снимок для последней автоматической миграции не найден
                    throw new NoSnapshotFoundException($"Не удалось загрузить код снимка миграции \"{devMigration}\" из БД.");
                }

                // Compiling against the context's assembly lets the snapshot code resolve the
                // entity types it refers to.
                modelSnapshot = migrationAssembly.Assembly.CompileSnapshot(db.GetType().Assembly, snapshotSource);
            }
        }
        else
        {
            if (hasUnappliedMigrations)
            {
                // Pending static migrations are handed to the writer first; the diff below then
                // starts from the assembly snapshot that they lead up to.
                await MigrateDatabaseAsync(db, migrationContext, dependencies, cancellationToken);
                migrationResult = MigrationResult.MigratedNow;
            }

            if (!migrationContext.UseDatabaseModel)
            {
                modelSnapshot = migrationAssembly.ModelSnapshot;
            }
        }

        var newModel = db.GetService<IDesignTimeModel>().Model;
        var oldModel = modelSnapshot?.Model;

        if (migrationContext.UseDatabaseModel)
        {
            // Overrides any snapshot chosen above: with UseDatabaseModel the baseline is read from
            // the database itself.
            oldModel = db.GetDatabaseModel(false);
        }

        // A non-null result means a snapshot was produced (the schema was created or changed). It
        // replaces MigratedNow: ExecutedNow if the history already had rows, otherwise CreatedNow.
        if (await ProcessAsync(db, migrationContext, dependencies, oldModel, newModel, cancellationToken) is not null)
        {
            // Есть отличия схемы из БД от scaffold.
            // Созданы и применены автоматические миграции 
            migrationResult = appliedMigrations.Any()
                ? MigrationResult.ExecutedNow
                : MigrationResult.CreatedNow;
        }

        return migrationResult;
    }
    
    /// <summary>
    /// Returns the new snapshot source, or null when the diff yields no change worth recording.
    /// </summary>
    private async Task<string?> ProcessAsync(
        DbContext db,
        MigrationContext migrationContext,
        MigrationsScaffolderDependencies dependencies,
        IModel? oldModel,
        IModel? newModel,
        CancellationToken cancellationToken)
    {
        // One id, generated up front, is shared by the script, the history row and the snapshot
        // class name.
        var migrationId = dependencies.MigrationsIdGenerator.GenerateId("Auto");

        if (oldModel is null)
        {
            // With no baseline at all, a full creation script replaces a diff.
            await CreateDatabaseAsync(db, migrationContext, dependencies.HistoryRepository, migrationId, cancellationToken);
        }
        else
        {
            // Normalises the old model before diffing; a null result means the original model is
            // kept.
            oldModel = dependencies.SnapshotModelProcessor.Process(oldModel) ?? oldModel;
            // The cast requires the registered differ to be MigrationsModelDifferEx, which needs
            // the flag set before GetDifferences.
            var migrationsModelDiffer = (MigrationsModelDifferEx)dependencies.MigrationsModelDiffer;
            migrationsModelDiffer.UseDatabaseModel = migrationContext.UseDatabaseModel;
            // Operations this database cannot execute are dropped before anything is counted or
            // checked.
            var operations = migrationsModelDiffer
                .GetDifferences(oldModel.GetRelationalModel(), newModel!.GetRelationalModel())
                .Where(operation => operation.CanExecute(db))
                .ToList();

            if (!operations.Any())
            {
                // Новых миграций не создавалось
                return null;
            }

            // A lone database-level alteration is treated as no change, so no migration id or
            // snapshot is written for it.
            if (operations.Count == 1 && operations.First() is AlterDatabaseOperation)
            {
                // Новых миграций не создавалось
                return null;
            }

            if (!migrationContext.AllowDestructiveChanges)
            {
                // One destructive operation rejects the whole batch before any SQL or history row
                // is written.
                if (operations.Any(o => o.IsDestructiveChange))
                {
                    throw new DestructiveChangesNotAllowedException("Автоматические миграции не могут быть применены, так как приведут к потере данных.");
                }
            }

            await ExecuteMigrationOperationsAsync(db, migrationContext, newModel, dependencies.HistoryRepository, migrationId, operations, cancellationToken);
        }

        // The snapshot of the new model is what a later start reads back as its baseline.
        var snapshotSource = CreateSnapshotSource(db, newModel!, migrationId, dependencies);
        await WriteSnapshotSourceAsync(db, migrationContext, dependencies.HistoryRepository, migrationId, snapshotSource, cancellationToken);
        return snapshotSource;
    }

    private static string CreateSnapshotSource(
        DbContext db,
        IModel newModel,
        string migrationId,
        MigrationsScaffolderDependencies dependencies)
    {
        // Select(null) takes the default code generator; the class is generated in namespace
        // AutoMigrations as Migration_{id}.
        return dependencies.MigrationsCodeGeneratorSelector.Select(null)
            .GenerateSnapshot("AutoMigrations", db.GetType(), $"Migration_{migrationId}", newModel);
    }
    
    private static MigrationsScaffolderDependencies GetMigrationsScaffolderDependencies(
        DbContext context,
        Assembly migrationAssembly, 
        Assembly? startupAssembly, 
        IDiagnosticsLogger? logger = null)
    {
        // Reporter messages go to the logger by severity; with a null logger the null-conditional
        // calls do nothing.
        var designTimeServices = new DesignTimeServicesBuilder(
            migrationAssembly,
            startupAssembly!,
            new OperationReporter(
                new OperationReportHandler(
                    error => logger?.Logger.LogError(error),
                    warning => logger?.Logger.LogWarning(warning),
                    information => logger?.Logger.LogInformation(information),
                    verbose => logger?.Logger.LogTrace(verbose))),
            null);

        // CSharpHelperEx is registered after the defaults, so resolving a single ICSharpHelper
        // returns it.
        return designTimeServices.CreateServiceCollection(context).AddSingleton<ICSharpHelper, CSharpHelperEx>()
            .BuildServiceProvider().GetRequiredService<MigrationsScaffolderDependencies>();
    }
}
