/*
 * Translates calls to EFCompare's boolean ordering methods into SQL binary comparisons while EF
 * Core builds a query. A call qualifies only when it is one of the four ordering methods and its
 * two arguments share a type once nullability is removed. Every other call returns null, so EF
 * Core tries its other translators.
 */
using Briraria.Platform.Storage.Comparision;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query.ExpressionTranslators;

public class ComparisonTranslator : IMethodCallTranslator
{
  private readonly ISqlExpressionFactory _expressionFactory;

  public ComparisonTranslator(ISqlExpressionFactory expressionFactory)
  {
    _expressionFactory = expressionFactory;
  }
  public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
  {
    if (method.ReturnType == typeof(bool) && method.DeclaringType == typeof(EFCompare))
    {
      SqlExpression? left = null;
      SqlExpression? right = null;

      if (method.Name == nameof(EFCompare.GreaterThan)
        || method.Name == nameof(EFCompare.LessThan)
        || method.Name == nameof(EFCompare.GreaterThanOrEqual)
        || method.Name == nameof(EFCompare.LessThanOrEqual))
      {
        // Types are compared with nullability stripped, so int? against int qualifies while int
        // against long does not.
        if (arguments.Count == 2
          && arguments[0].Type.UnwrapNullableType() == arguments[1].Type.UnwrapNullableType())
        {
          left = arguments[0];
          right = arguments[1];
        }
      }

      if (left != null && right != null)
      {
        var newArgs = _expressionFactory.Upper(arguments, true);
        // The method name doubles as the ExpressionType name, so GreaterThanOrEqual maps to
        // ExpressionType.GreaterThanOrEqual, and the results of the factory's Upper call supply
        // both operands.
        if (Enum.TryParse<ExpressionType>(method.Name, out var expressionType))
        {
          return _expressionFactory.MakeBinary(expressionType, newArgs[0], newArgs[1], null);
        }

      }
    }

    return null;
  }
}
