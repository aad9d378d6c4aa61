/*
 * Extends EF Core's internal Migrator so that the up script of a static migration also stores a
 * model snapshot in the history table. GenerateUpSql builds design-time services for the context
 * and generates snapshot source from the current design-time model. It then returns the
 * migration's own commands followed by an insert of a HistoryRowEx that carries the compressed
 * snapshot. FinalizeModel reaches Migrator's non-public method of the same name by reflection.
 */
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

internal static class MigratorExtensions
{
    /// <summary>
    /// Returns null when the method is not found, because of the null-conditional Invoke.
    /// </summary>
    private static IModel? FinalizeModel(this Microsoft.EntityFrameworkCore.Migrations.Internal.Migrator migrator, IModel? targetModel)
    {
        var methodInfo = typeof(Microsoft.EntityFrameworkCore.Migrations.Internal.Migrator).GetMethod(
            "FinalizeModel",
            BindingFlags.NonPublic | BindingFlags.Instance);
        return (IModel?)methodInfo?.Invoke(migrator, new object?[]
        {
            targetModel,
        });
    }

    internal static IReadOnlyList<MigrationCommand> GenerateUpSql(
        this Microsoft.EntityFrameworkCore.Migrations.Internal.Migrator migrator,
        Migration migration, 
        MigrationsSqlGenerationOptions options,
        ICurrentDbContext currentContext,
        IRawSqlCommandBuilder rawSqlCommandBuilder,
        IHistoryRepository historyRepository,
        IMigrationsSqlGenerator migrationsSqlGenerator,
        IRelationalCommandDiagnosticsLogger commandLogger)
    {
        // The using declaration disposes the provider when the method returns; the reporter is
        // created without a handler.
        using var designTimeServices = new DesignTimeServicesBuilder(
            currentContext.Context.GetService<IMigrationsAssembly>().Assembly,
            Assembly.GetEntryAssembly()!,
            new OperationReporter(null),
            null).CreateServiceCollection(currentContext.Context).AddSingleton<ICSharpHelper, CSharpHelperEx>()
            .BuildServiceProvider();
        var scaffolderDependencies = designTimeServices.GetRequiredService<MigrationsScaffolderDependencies>();

        // The snapshot class goes into the migration's namespace and is named after the context,
        // e.g. AppDbContext gives AppDbContextModelSnapshot.
        var migrationsNamespace = migration.GetType().Namespace;
        var modelSnapshotName = $"{currentContext.Context.GetType().Name}ModelSnapshot";
        // The snapshot reflects the context's current design-time model, not
        // migration.TargetModel.
        var targetModel = currentContext.Context.GetService<IDesignTimeModel>().Model;
        var snapshotSource = scaffolderDependencies.MigrationsCodeGeneratorSelector.Select(null).GenerateSnapshot(
            migrationsNamespace, 
            currentContext.Context.GetType(), 
            modelSnapshotName, 
            targetModel!);

        // Вставка данных в таблицу истории миграций. Данным добавлена запись snapshotSource, 
        // в таблице __EFMigrationsHistory она в формате blob
        var historyCommand = rawSqlCommandBuilder.Build(historyRepository.GetInsertScript(new HistoryRowEx(
            migration.GetId(),
            ProductInfo.GetVersion(),
            snapshotSource.CompressSnapshotSource())));

        // The history insert comes last, after the schema commands. Passing false as the
        // transaction-suppressed flag keeps it out of the set of commands run outside a
        // transaction.
        return migrationsSqlGenerator.Generate(
            migration.UpOperations,
            migrator.FinalizeModel(migration.TargetModel), 
            options)
            .Concat(new[]
            {
                new MigrationCommand(historyCommand, currentContext.Context, commandLogger, false)
            }).ToList();
    }
}
