using Microsoft.EntityFrameworkCore.Query;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Query;

public class ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitorFactory : IQueryableMethodTranslatingExpressionVisitorFactory
{
   private readonly QueryableMethodTranslatingExpressionVisitorDependencies _dependencies;
   private readonly RelationalQueryableMethodTranslatingExpressionVisitorDependencies _relationalDependencies;

   public ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitorFactory(QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
                                                                               RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies)
   {
      _dependencies = dependencies;
      _relationalDependencies = relationalDependencies;
   }

   public QueryableMethodTranslatingExpressionVisitor Create(QueryCompilationContext queryCompilationContext)
   {
      return new ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitor(_dependencies, _relationalDependencies, queryCompilationContext);
   }
}
