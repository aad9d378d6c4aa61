/*
 * Adds opt-in switches to the Oracle options builder. Each method reads the
 * OracleDbContextOptionsExtension already on the options, or creates one, sets its flag and stores
 * it back with AddOrUpdateExtension. Calls therefore accumulate on one extension in any order, and
 * its ApplyServices later registers services for the flags set. AddMigrationsSupport also replaces
 * the migrations SQL generator, history repository and migrator directly on the options builder.
 */
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Infrastructure;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Migrations;
using Briraria.Platform.Storage.EntityFrameworkCore.Oracle.TvpOperations;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Oracle.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Extensions
{
    public static class OracleDbContextOptionsBuilderExtensions
    {
        public static OracleDbContextOptionsBuilder AddStringCompareSupport(
            this OracleDbContextOptionsBuilder oracleDbContextOptionsBuilder)
        {
            // The cast to the infrastructure interface reaches the underlying
            // DbContextOptionsBuilder that holds the extensions.
            var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)oracleDbContextOptionsBuilder).OptionsBuilder;
            // Reusing an existing extension keeps flags set by earlier calls, for example TVP
            // support added before string compare support.
            var extension = optionsBuilder.Options.FindExtension<OracleDbContextOptionsExtension>() ?? new OracleDbContextOptionsExtension();
            extension.StringComparerSupport = true;
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            return oracleDbContextOptionsBuilder;
        }

        public static OracleDbContextOptionsBuilder AddTvpOperationsSupport(
            this OracleDbContextOptionsBuilder oracleDbContextOptionsBuilder, OracleTvpType tvpType)
        {
            var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)oracleDbContextOptionsBuilder).OptionsBuilder;
            var extension = optionsBuilder.Options.FindExtension<OracleDbContextOptionsExtension>() ?? new OracleDbContextOptionsExtension();
            extension.TvpOperationsSupport = true;
            // TvpType decides which parameter factory and query provider ApplyServices registers.
            // A later call overwrites the type set by an earlier one.
            extension.TvpType = tvpType;

            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            return oracleDbContextOptionsBuilder;
        }

        public static OracleDbContextOptionsBuilder AddMigrationsSupport(
            this OracleDbContextOptionsBuilder oracleDbContextOptionsBuilder, string? migrationAssembly = null)
        {
            // Without an assembly name, the migrations assembly stays as already configured.
            if (migrationAssembly != null)
            {
                oracleDbContextOptionsBuilder.MigrationsAssembly(migrationAssembly);
            }

            var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)oracleDbContextOptionsBuilder).OptionsBuilder;
            var extension = optionsBuilder.Options.FindExtension<OracleDbContextOptionsExtension>() ?? new OracleDbContextOptionsExtension();
            extension.MigrationsSupport = true;
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);

            // Unlike the other switches, which act through ApplyServices, these replacements are
            // recorded on the options builder itself.
            optionsBuilder
                .ReplaceService<IMigrationsSqlGenerator, OracleMigrationsSqlGeneratorEx>()
                .ReplaceService<IHistoryRepository, OracleHistoryRepositoryEx>()
                .ReplaceService<IMigrator, OracleMigratorEx>()
                // an automatic migration after the static ones takes up the model's pending changes
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

            return oracleDbContextOptionsBuilder;
        }

        /// <summary>
        /// Add support ROW_NUMBER function that supports without ORDER BY expression (optimized SQL)
        /// </summary>
        /// <param name="oracleDbContextOptionsBuilder">Instance of OracleDbContextOptionsBuilder.</param>
        /// <returns>Instance of  OracleDbContextOptionsBuilder.</returns>
        public static OracleDbContextOptionsBuilder AddRowNumberSupport(
            this OracleDbContextOptionsBuilder oracleDbContextOptionsBuilder)
        {
            var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)oracleDbContextOptionsBuilder).OptionsBuilder;
            var extension = optionsBuilder.Options.FindExtension<OracleDbContextOptionsExtension>() ?? new OracleDbContextOptionsExtension();
            // The flag makes ApplyServices register the window function translator, filter plugin
            // and SQL generation factories.
            extension.WindowFunctionsSupportEnabled = true;

            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            return oracleDbContextOptionsBuilder;
        }
    }
}
