/*
 * Reverse-engineers a database model into an EF Core model while dropping the SQL Server default
 * schema name "dbo", so the generated entities carry no explicit schema for it. Create clears the
 * database-wide default schema before the base factory builds the model. VisitTable, called by the
 * base for each table, clears the schema of each dbo table before it is mapped, and tables in
 * other schemas keep theirs.
 */
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Internal;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore.SqlServer.Scaffolding;

public class SqlServerRelationalScaffoldingModelFactory : RelationalScaffoldingModelFactoryEx
{
    public SqlServerRelationalScaffoldingModelFactory(
        IOperationReporter reporter,
        ICandidateNamingService candidateNamingService,
        IPluralizer pluralizer,
        ICSharpUtilities cSharpUtilities,
        IScaffoldingTypeMapper scaffoldingTypeMapper,
        IModelRuntimeInitializer modelRuntimeInitializer)
        : base(reporter, candidateNamingService, pluralizer, cSharpUtilities, scaffoldingTypeMapper,
            modelRuntimeInitializer)
    {
    }

    /// <inheritdoc />
    public override IModel Create(DatabaseModel databaseModel, ModelReverseEngineerOptions options)
    {
        // The match is exact and case-sensitive, so "DBO" or "Dbo" is left as is.
        if (databaseModel.DefaultSchema == "dbo")
        {
            databaseModel.DefaultSchema = null;
        }

        return base.Create(databaseModel, options);
    }

    /// <inheritdoc />
    protected override EntityTypeBuilder VisitTable(ModelBuilder modelBuilder, DatabaseTable table)
    {
        if (table.Schema == "dbo")
        {
            table.Schema = null;
        }

        return base.VisitTable(modelBuilder, table);
    }
}
