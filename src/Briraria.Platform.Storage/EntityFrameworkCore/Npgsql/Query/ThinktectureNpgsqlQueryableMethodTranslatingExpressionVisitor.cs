/*
 * Translates queryable methods for Npgsql by first offering each method call to the
 * TranslateRelationalMethods and VisitSelectMany extensions, then falling back to the Npgsql base
 * visitor. Subquery visitors are created as this type, so the extra translations also apply inside
 * subqueries.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Query.Internal;
using Thinktecture;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Npgsql.Query;

public class ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitor : NpgsqlQueryableMethodTranslatingExpressionVisitor
{
   /// <summary>
   /// Passed by ref to VisitSelectMany, which can read and change it across calls on this visitor.
   /// </summary>
   private bool _isSelectMany;

   public ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitor(
      QueryableMethodTranslatingExpressionVisitorDependencies dependencies,
      RelationalQueryableMethodTranslatingExpressionVisitorDependencies relationalDependencies,
      QueryCompilationContext queryCompilationContext,
      INpgsqlSingletonOptions npgsqlSingletonOptions)
      : base(dependencies, relationalDependencies, (RelationalQueryCompilationContext)queryCompilationContext, npgsqlSingletonOptions)
   {
      _isSelectMany = false;
   }

   protected ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitor(NpgsqlQueryableMethodTranslatingExpressionVisitor parentVisitor)
      : base(parentVisitor) { }

   protected override QueryableMethodTranslatingExpressionVisitor CreateSubqueryVisitor()
   {
      return new ThinktectureNpgsqlQueryableMethodTranslatingExpressionVisitor(this);
   }

   /// <summary>
   /// Each step returns null when it does not handle the call, so the ?? chain tries the next one;
   /// base.VisitMethodCall is also passed as a delegate to VisitSelectMany.
   /// </summary>
   protected override Expression VisitMethodCall(MethodCallExpression methodCallExpression)
   {
      return this.TranslateRelationalMethods(methodCallExpression)
             ?? this.VisitSelectMany(methodCallExpression, base.VisitMethodCall, ref _isSelectMany)
             ?? base.VisitMethodCall(methodCallExpression);
   }
}
