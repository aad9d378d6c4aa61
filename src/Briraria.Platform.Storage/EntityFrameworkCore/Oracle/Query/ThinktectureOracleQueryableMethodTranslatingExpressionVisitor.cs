/*
 * Oracle queryable-method translator that tries the Thinktecture relational translations first. If
 * those give no result it tries a SelectMany handler, and otherwise falls back to the Oracle base.
 * Subquery visitors are created as this same type, so the extra translations also apply inside
 * nested queries.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Oracle.EntityFrameworkCore.Query.Internal;
using Thinktecture;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Oracle.Query;

public class ThinktectureOracleQueryableMethodTranslatingExpressionVisitor : OracleQueryableMethodTranslatingExpressionVisitor
{
  /// <summary>
  /// Passed by reference to VisitSelectMany, so that call can change it between visits. It starts
  /// as false.
  /// </summary>
  bool _isSelectMany;


  public ThinktectureOracleQueryableMethodTranslatingExpressionVisitor(QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
                                                                        RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies,
                                                                        QueryCompilationContext queryCompilationContext)
    : base(dependencies, relationalDependencies, (OracleQueryCompilationContext)queryCompilationContext)
  {
    _isSelectMany = false;
  }

  protected ThinktectureOracleQueryableMethodTranslatingExpressionVisitor(OracleQueryableMethodTranslatingExpressionVisitor parentVisitor)
    : base(parentVisitor)
  {
  }


  protected override QueryableMethodTranslatingExpressionVisitor CreateSubqueryVisitor()
  {
    // Building the child as this type instead of the base type keeps the extra translations active
    // in subqueries.
    return new ThinktectureOracleQueryableMethodTranslatingExpressionVisitor(this);
  }

  protected override Expression VisitMethodCall(MethodCallExpression methodCallExpression)
  {
    // The first non-null result wins. Null from a step means it did not handle the call, and the
    // next step is tried.
    return this.TranslateRelationalMethods(methodCallExpression) ??
           this.VisitSelectMany(methodCallExpression, base.VisitMethodCall, ref _isSelectMany) ??
           base.VisitMethodCall(methodCallExpression);
  }
}
