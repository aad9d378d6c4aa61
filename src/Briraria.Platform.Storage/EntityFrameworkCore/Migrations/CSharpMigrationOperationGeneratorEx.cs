/*
 * Extends EF Core's C# migration operation generator. Generate copies the incoming read-only
 * operation list into a new List and hands that copy, with the same builder name and string
 * builder, to the base generator.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations.Design;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;

public class CSharpMigrationOperationGeneratorEx : CSharpMigrationOperationGenerator
{
    public CSharpMigrationOperationGeneratorEx(CSharpMigrationOperationGeneratorDependencies dependencies) : base(dependencies)
    {
    }

    public override void Generate(string builderName, IReadOnlyList<MigrationOperation> operations, IndentedStringBuilder builder)
    {
        base.Generate(builderName, new List<MigrationOperation>(operations), builder);
    }
}
