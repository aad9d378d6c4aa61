/*
 * Asynchronously migrates a DbContext under a given MigrationContext and returns a
 * MigrationResult; the cancellation token defaults to none, so callers may omit it.
 */
using Microsoft.EntityFrameworkCore;
using Briraria.Platform.Migrations.Abstractions;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface IMigrationsExecutor
{
    Task<MigrationResult> MigrateAsync(DbContext db, MigrationContext migrationContext, CancellationToken cancellationToken = default);
}
