using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Migrations.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Briraria.Platform.Storage.EntityFrameworkCore.Migrations.Exceptions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public sealed class MigrationsChecker(
    IDiagnosticsLogger<LoggerCategories.AutoMigration> logger
) : MigrationsProcessor(logger),
	IMigrationsChecker
{

    public async Task<MigrationResult> CheckMigrationsAsync(
        DbContext db,
        MigrationContext migrationContext,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await ProcessAsync(db, migrationContext, cancellationToken);
        }
        catch (MigrationException e)
        {
            return e.Result;
        }
    }
}
