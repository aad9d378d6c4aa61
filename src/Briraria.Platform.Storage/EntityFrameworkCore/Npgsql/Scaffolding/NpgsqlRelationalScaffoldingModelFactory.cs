/*
 * Makes scaffolding treat PostgreSQL's public schema as the default. Before the base factory
 * builds the model, it sets the database model's default schema to null when it is exactly
 * "public". It does the same for each visited table's schema. Tables in other schemas keep their
 * schema, and the DatabaseModel passed in is changed in place.
 */
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Briraria.Platform.Storage.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Scaffolding
{
    public class NpgsqlRelationalScaffoldingModelFactory : RelationalScaffoldingModelFactoryEx
    {
        public NpgsqlRelationalScaffoldingModelFactory(
            IOperationReporter reporter,
            ICandidateNamingService candidateNamingService,
            IPluralizer pluralizer,
            ICSharpUtilities cSharpUtilities,
            IScaffoldingTypeMapper scaffoldingTypeMapper,
            IModelRuntimeInitializer modelRuntimeInitializer)
            : base(
                reporter,
                candidateNamingService,
                pluralizer,
                cSharpUtilities,
                scaffoldingTypeMapper,
                modelRuntimeInitializer)
        {
        }

        public override IModel Create(DatabaseModel databaseModel, ModelReverseEngineerOptions options)
        {
            // The match is exact and case-sensitive, so a default schema spelled "Public" is left
            // as it is.
            if (databaseModel.DefaultSchema == "public")
            {
                databaseModel.DefaultSchema = null;
            }

            return base.Create(databaseModel, options);
        }

        protected override EntityTypeBuilder VisitTable(ModelBuilder modelBuilder, DatabaseTable table)
        {
            // The schema is cleared before the base visit, so the entity type built from this
            // table carries no schema of its own.
            if (table.Schema == "public")
            {
                table.Schema = null;
            }

            return base.VisitTable(modelBuilder, table);
        }
    }
}
