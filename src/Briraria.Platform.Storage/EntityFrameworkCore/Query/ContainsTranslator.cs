/*
 * Translates a Contains call whose collection is already a SQL constant or parameter into a SQL IN
 * test, passing the searched item through the factory's Upper helper first. Both
 * Enumerable.Contains(values, item) and the one-argument instance form values.Contains(item) are
 * handled. For any other method or collection shape Translate returns null, leaving the call to
 * other translators.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query
{
    public class ContainsTranslator : IMethodCallTranslator
    {
        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public ContainsTranslator([NotNull] ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        public virtual SqlExpression? Translate(SqlExpression instance, MethodInfo method,
            IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (method.IsGenericMethod &&
                method.GetGenericMethodDefinition().Equals(EnumerableMethods.Contains) &&
                ValidateValues(arguments[0]))
            {
                // Only the item goes through Upper; the value list is used as given, and negation
                // is false, so the result is item IN (values).
                var args = _sqlExpressionFactory.Upper(new[] { RemoveObjectConvert(arguments[1]) }, false);
                return _sqlExpressionFactory.In(args[0], arguments[0], false);
            }

            if (arguments.Count == 1 &&
                method.IsContainsMethod() &&
                ValidateValues(instance))
            {
                var args = _sqlExpressionFactory.Upper(new[] { RemoveObjectConvert(arguments[0]) }, false);
                return _sqlExpressionFactory.In(args[0], instance, false);
            }

            return null;
        }

        private bool ValidateValues(SqlExpression values)
        {
            return (values is SqlConstantExpression) || (values is SqlParameterExpression);
        }

        /// <summary>
        /// Strips only a cast to object, as around an item boxed for a generic Contains; casts to
        /// other types stay.
        /// </summary>
        private SqlExpression RemoveObjectConvert(SqlExpression expression)
        {
            if (expression is SqlUnaryExpression unaryExpression &&
                unaryExpression.OperatorType == ExpressionType.Convert &&
                unaryExpression.Type == typeof(object))
            {
                return unaryExpression.Operand;
            }

            return expression;
        }
    }
}
