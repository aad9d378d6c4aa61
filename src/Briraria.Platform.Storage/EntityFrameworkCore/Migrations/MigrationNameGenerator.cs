using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Internal;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class MigrationNameGenerator(ILogger<MigrationNameGenerator> logger) : IMigrationNameGenerator
{
    public string GenerateUniqueMigrationName(DbContext context, string name)
    {
        var migrationIdGenerator = new MigrationsIdGenerator();
        var actualName = name + 1;

        var existingMigrationNames = context.Database.GetMigrations().ToArray();

        for (var i = 1; i < int.MaxValue; i++)
        {
            actualName = name + i;

            var existsMigrationWithSameName = existingMigrationNames.Select(m => migrationIdGenerator.GetName(m))
                .Contains(actualName);

            if (!existsMigrationWithSameName) break;
        }

        logger.LogInformation("Generated new migration name: {MigrationName}", actualName);

        return actualName;
    }
}
