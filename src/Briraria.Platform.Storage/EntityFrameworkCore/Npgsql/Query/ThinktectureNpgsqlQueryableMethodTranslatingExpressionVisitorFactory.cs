/*
 * Creates the custom Npgsql queryable visitor for each query compilation, and is registered by the
 * options extension in place of the provider's own factory. The constructor takes the three
 * dependencies once, and every visitor it creates shares them; only the compilation context
 * differs per call.
 */
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Query;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Query;

public class ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitorFactory : IQueryableMethodTranslatingExpressionVisitorFactory
{
   private readonly QueryableMethodTranslatingExpressionVisitorDependencies _dependencies;
   private readonly RelationalQueryableMethodTranslatingExpressionVisitorDependencies _relationalDependencies;
   private readonly INpgsqlSingletonOptions _npgsqlSingletonOptions;

   public ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitorFactory(QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
                                                                               RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies,
                                                                               INpgsqlSingletonOptions npgsqlSingletonOptions)
   {
      _npgsqlSingletonOptions = npgsqlSingletonOptions;
      _dependencies = dependencies;
      _relationalDependencies = relationalDependencies;
   }

   public QueryableMethodTranslatingExpressionVisitor Create(QueryCompilationContext queryCompilationContext)
   {
      // The visitor constructor casts the context to RelationalQueryCompilationContext, so a
      // non-relational context fails there.
      return new ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitor(_dependencies, _relationalDependencies, queryCompilationContext, _npgsqlSingletonOptions);
   }
}
