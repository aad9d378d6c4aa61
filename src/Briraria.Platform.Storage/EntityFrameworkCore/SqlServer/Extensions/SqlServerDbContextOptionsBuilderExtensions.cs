/*
 * Extension methods on the SQL Server options builder that turn on optional features by setting
 * flags on a single SqlServerDbContextOptionsExtension held in the options. Each method looks up
 * the extension already in the options, or creates one on first use. It sets its own flag and
 * writes the instance back with AddOrUpdateExtension, so chained calls add up in any order.
 * Migrations support also swaps in this library's SQL generator, history repository and migrator,
 * and silences the pending-model-changes warning. Every method returns the builder it was given,
 * so calls can be chained.
 */
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Migrations;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Scaffolding;
using Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Extensions;

public static class SqlServerDbContextOptionsBuilderExtensions
{
    public static SqlServerDbContextOptionsBuilder AddStringCompareSupport(this SqlServerDbContextOptionsBuilder sqlServerDbContextOptionsBuilder)
    {
        // The relational builder exposes its underlying DbContextOptionsBuilder only through this
        // explicit interface, hence the cast.
        var builder = ((IRelationalDbContextOptionsBuilderInfrastructure)sqlServerDbContextOptionsBuilder).OptionsBuilder;

        // Reusing an existing instance keeps flags set by earlier calls; a new one is created only
        // when no feature has been added yet.
        var extension = builder.Options.FindExtension<SqlServerDbContextOptionsExtension>()
                        ?? new SqlServerDbContextOptionsExtension();

        // ApplyServices reads this flag to register the extended method call translator provider.
        extension.StringComparerSupport = true;

        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(extension);

        return sqlServerDbContextOptionsBuilder;
    }
    
    public static SqlServerDbContextOptionsBuilder AddTvpOperationsSupport(this SqlServerDbContextOptionsBuilder sqlServerDbContextOptionsBuilder, SqlServerTvpType tvpType)
    {
        var builder = ((IRelationalDbContextOptionsBuilderInfrastructure)sqlServerDbContextOptionsBuilder).OptionsBuilder;

        var extension = builder.Options.FindExtension<SqlServerDbContextOptionsExtension>()
                        ?? new SqlServerDbContextOptionsExtension();

        extension.TvpOperationsSupport = true;
        // If this method is called twice, the last tvpType wins; ApplyServices throws
        // NotSupportedException for any value other than DataTable, DataReader or PooledDataTable.
        extension.TvpType = tvpType;

        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(extension);

        return sqlServerDbContextOptionsBuilder;
    }

    public static SqlServerDbContextOptionsBuilder AddMigrationsSupport(this SqlServerDbContextOptionsBuilder sqlServerDbContextOptionsBuilder, string? migrationAssembly = null)
    {
        // With null, the migrations assembly configured elsewhere is left unchanged.
        if (migrationAssembly is not null)
        {
            sqlServerDbContextOptionsBuilder.MigrationsAssembly(migrationAssembly);
        }

        var builder = ((IRelationalDbContextOptionsBuilderInfrastructure)sqlServerDbContextOptionsBuilder).OptionsBuilder;

        var extension = builder.Options.FindExtension<SqlServerDbContextOptionsExtension>()
                        ?? new SqlServerDbContextOptionsExtension();

        extension.MigrationsSupport = true;

        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(extension);

        // ReplaceService swaps EF Core's implementations for these types inside the context's
        // internal service provider, so the migrator built later receives the Ex generator and
        // history repository.
        builder
            .ReplaceService<IMigrationsSqlGenerator, SqlServerMigrationsSqlGeneratorEx>()
            .ReplaceService<IHistoryRepository, SqlServerHistoryRepositoryEx>()
            .ReplaceService<IMigrator, SqlServerMigratorEx>()
            // an automatic migration after the static ones takes up the model's pending changes
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

        return sqlServerDbContextOptionsBuilder;
    }

    public static SqlServerDbContextOptionsBuilder AddRowNumberSupport(this SqlServerDbContextOptionsBuilder sqlServerDbContextOptionsBuilder)
    {
        var builder = ((IRelationalDbContextOptionsBuilderInfrastructure)sqlServerDbContextOptionsBuilder).OptionsBuilder;

        var extension = builder.Options.FindExtension<SqlServerDbContextOptionsExtension>()
                        ?? new SqlServerDbContextOptionsExtension();

        // Despite the method name, this sets the window-functions flag, which makes ApplyServices
        // register four query services at once.
        extension.WindowFunctionsSupportEnabled = true;

        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(extension);

        return sqlServerDbContextOptionsBuilder;
    }
}
