/*
 * Adjusts the reverse-engineered Oracle database model before the shared scaffolding base turns it
 * into an EF model. It clears the default schema and each table's schema, so the scaffolded
 * entities carry no schema name. It also drops a column default whose SQL is the literal NULL. Any
 * column the base cannot map stays unmapped.
 */
using System;
using System.Diagnostics.CodeAnalysis;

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

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Scaffolding
{
  public class OracleRelationalScaffoldingModelFactory : RelationalScaffoldingModelFactoryEx
  {
    public OracleRelationalScaffoldingModelFactory([NotNull] IOperationReporter reporter,
                                                   [NotNull] ICandidateNamingService candidateNamingService,
                                                   [NotNull] IPluralizer pluralizer,
                                                   [NotNull] ICSharpUtilities cSharpUtilities,
                                                   [NotNull] IScaffoldingTypeMapper scaffoldingTypeMapper,
                                                   [NotNull] IModelRuntimeInitializer modelRuntimeInitializer)
      : base(reporter, candidateNamingService, pluralizer, cSharpUtilities, scaffoldingTypeMapper, modelRuntimeInitializer)
    {
    }

    public override IModel Create(DatabaseModel databaseModel, ModelReverseEngineerOptions options)
    {
      // Mutates the incoming DatabaseModel in place, so the caller's object keeps the cleared
      // schema afterwards.
      databaseModel.DefaultSchema = null;

      return base.Create(databaseModel, options);
    }

    protected override EntityTypeBuilder VisitTable(ModelBuilder modelBuilder, DatabaseTable table)
    {
      // Cleared before calling the base, so the entity type is built with no schema.
      table.Schema = null;

      return base.VisitTable(modelBuilder, table);
    }

    protected override PropertyBuilder VisitColumn(EntityTypeBuilder builder, DatabaseColumn column)
    {
      PropertyBuilder propertyBuilder = base.VisitColumn(builder, column);
      if (propertyBuilder == null)
        return null; // null if the column type is not supported

      // Exact match ignoring case: "null" and "NULL" clear the default. Any other text, including
      // NULL with surrounding spaces, keeps its default SQL.
      if (String.Equals(column.DefaultValueSql, "NULL", StringComparison.InvariantCultureIgnoreCase))
        propertyBuilder.HasDefaultValueSql(null);

      return propertyBuilder;
    }
  }
}
