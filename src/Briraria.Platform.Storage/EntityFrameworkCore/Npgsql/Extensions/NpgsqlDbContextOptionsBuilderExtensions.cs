/*
 * Extension methods on the Npgsql options builder turn on optional features by setting flags on
 * one options extension that is registered with the context options. Each method looks up that
 * extension, creates it if it is missing, sets its own flag and registers it again. Because of
 * this, calls can be chained in any order and the flags add up. Migration support also replaces EF
 * Core's migration services with custom ones.
 */
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Migrations;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Extensions;

public static class NpgsqlDbContextOptionsBuilderExtensions
{
    public static NpgsqlDbContextOptionsBuilder AddStringCompareSupport(this NpgsqlDbContextOptionsBuilder npgsqlDbContextOptionsBuilder)
    {
        // The cast reaches the general options builder wrapped by the provider builder, which is
        // where extensions and services are registered.
        var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)npgsqlDbContextOptionsBuilder).OptionsBuilder;
        // Reusing a registered extension keeps the flags set by earlier calls; a new one is
        // created only when none is registered yet.
        var extension = optionsBuilder.Options.FindExtension<NpgsqlDbContextOptionsExtension>() ?? new NpgsqlDbContextOptionsExtension();
        extension.StringComparerSupport = true;
        ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
        // Returning the same builder lets these calls be chained.
        return npgsqlDbContextOptionsBuilder;
    }

    public static NpgsqlDbContextOptionsBuilder AddTvpOperationsSupport(this NpgsqlDbContextOptionsBuilder npgsqlDbContextOptionsBuilder)
    {
        var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)npgsqlDbContextOptionsBuilder).OptionsBuilder;
        var extension = optionsBuilder.Options.FindExtension<NpgsqlDbContextOptionsExtension>() ?? new NpgsqlDbContextOptionsExtension();
        extension.TvpOperationsSupport = true;
        ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
        return npgsqlDbContextOptionsBuilder;
    }

    public static NpgsqlDbContextOptionsBuilder AddMigrationsSupport(this NpgsqlDbContextOptionsBuilder npgsqlDbContextOptionsBuilder, string? migrationAssembly = null)
    {
        // A null assembly name leaves any migrations assembly that is already configured
        // unchanged.
        if (migrationAssembly != null)
        {
            npgsqlDbContextOptionsBuilder.MigrationsAssembly(migrationAssembly);
        }

        var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)npgsqlDbContextOptionsBuilder).OptionsBuilder;
        var extension = optionsBuilder.Options.FindExtension<NpgsqlDbContextOptionsExtension>() ?? new NpgsqlDbContextOptionsExtension();
        extension.MigrationsSupport = true;
        ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
        // ReplaceService swaps the registrations EF Core would otherwise resolve, so SQL
        // generation, history table access and migration runs go through the custom
        // implementations.
        optionsBuilder
            .ReplaceService<IMigrationsSqlGenerator, NpgsqlMigrationsSqlGeneratorEx>()
            .ReplaceService<IHistoryRepository, NpgsqlHistoryRepositoryEx>()
            .ReplaceService<IMigrator, NpgsqlMigratorEx>()
            // an automatic migration after the static ones takes up the model's pending changes
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
        return npgsqlDbContextOptionsBuilder;
    }

    public static NpgsqlDbContextOptionsBuilder AddRowNumberSupport(this NpgsqlDbContextOptionsBuilder npgsqlDbContextOptionsBuilder)
    {
        var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)npgsqlDbContextOptionsBuilder).OptionsBuilder;
        var extension = optionsBuilder.Options.FindExtension<NpgsqlDbContextOptionsExtension>() ?? new NpgsqlDbContextOptionsExtension();
        // Row-number support is carried by the window-functions flag on the extension.
        extension.WindowFunctionsSupportEnabled = true;
        ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
        return npgsqlDbContextOptionsBuilder;
    }
}
