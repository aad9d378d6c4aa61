/*
 * Produces a unique migration name for a DbContext from a requested name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public interface IMigrationNameGenerator
{
    string GenerateUniqueMigrationName(DbContext context, string name);
}
