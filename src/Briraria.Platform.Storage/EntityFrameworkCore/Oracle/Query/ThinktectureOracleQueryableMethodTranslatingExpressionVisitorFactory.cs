/*
 * Creates one ThinktectureOracleQueryableMethodTranslatingExpressionVisitor per query compilation
 * context. It reuses the two dependency objects captured when the factory was constructed.
 */
using Microsoft.EntityFrameworkCore.Query;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Query;

public class ThinktectureOracleQueryableMethodTranslatingExpressionVisitorFactory : IQueryableMethodTranslatingExpressionVisitorFactory
{
  private readonly QueryableMethodTranslatingExpressionVisitorDependencies _dependencies;
  private readonly RelationalQueryableMethodTranslatingExpressionVisitorDependencies _relationalDependencies;


  public ThinktectureOracleQueryableMethodTranslatingExpressionVisitorFactory(QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
                                                                               RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies)
  {
    _dependencies = dependencies;
    _relationalDependencies = relationalDependencies;
  }


  public QueryableMethodTranslatingExpressionVisitor Create(QueryCompilationContext queryCompilationContext)
  {
    // A new visitor each call means its SelectMany flag belongs to one compilation and is never
    // shared.
    return new ThinktectureOracleQueryableMethodTranslatingExpressionVisitor(_dependencies, _relationalDependencies, queryCompilationContext);
  }
}
