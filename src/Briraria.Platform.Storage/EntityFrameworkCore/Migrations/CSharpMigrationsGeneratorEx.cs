/*
 * Subclasses EF Core's C# migrations generator and leaves its behavior unchanged. The constructor
 * passes both dependency sets to the base, and GenerateMigration forwards the namespace, name and
 * up and down operation lists as given.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class CSharpMigrationsGeneratorEx : CSharpMigrationsGenerator
{
    public CSharpMigrationsGeneratorEx(MigrationsCodeGeneratorDependencies dependencies, CSharpMigrationsGeneratorDependencies csharpDependencies) : base(dependencies, csharpDependencies)
    {
    }


    public override string GenerateMigration(string migrationNamespace, string migrationName, IReadOnlyList<MigrationOperation> upOperations, IReadOnlyList<MigrationOperation> downOperations)
    {
        return base.GenerateMigration(migrationNamespace, migrationName, upOperations, downOperations);
    }
}
