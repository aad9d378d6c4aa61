/*
 * Asynchronously checks a DbContext's migrations under a MigrationContext and reports a
 * MigrationResult.
 */
using Briraria.Platform.Migrations.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
public interface IMigrationsChecker
{
    Task<MigrationResult> CheckMigrationsAsync(DbContext db, MigrationContext migrationContext, CancellationToken cancellationToken = default);
}
