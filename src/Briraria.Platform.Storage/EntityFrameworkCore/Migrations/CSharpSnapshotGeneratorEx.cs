/*
 * Subclasses EF Core's C# model snapshot generator. Generate passes the builder name, model and
 * string builder straight to the base, so the emitted snapshot code matches the base generator's
 * output.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations.Design;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Migrations;
public class CSharpSnapshotGeneratorEx : CSharpSnapshotGenerator
{
    public CSharpSnapshotGeneratorEx(CSharpSnapshotGeneratorDependencies dependencies) : base(dependencies)
    {
    }

    public override void Generate(string builderName, IModel model, IndentedStringBuilder stringBuilder)
    {
        base.Generate(builderName, model, stringBuilder);
    }
}
