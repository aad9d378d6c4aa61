/*
 * Rewrites the static string.Equals(string, string) so that it compares the UPPER of both
 * arguments, making the comparison case-insensitive in SQL. Every other method call is handed to
 * the wrapped translator, so this class sits in front of another one and forwards its result
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query.ExpressionTranslators
{
    public class StringMethodTranslator : IMethodCallTranslator
    {
        /// <summary>
        /// Only the static two-string overload matches, not instance Equals and not overloads that
        /// take a StringComparison.
        /// </summary>
        private static readonly MethodInfo _equalsWithMethodInfo
            = typeof(string).GetRuntimeMethod(nameof(string.Equals), new[] { typeof(string), typeof(string) })!;

        private readonly ISqlExpressionFactory _expressionFactory;
        private readonly IMethodCallTranslator _translator;

        public StringMethodTranslator(
            ISqlExpressionFactory expressionFactory,
            IMethodCallTranslator translator)
        {
            _expressionFactory = expressionFactory;
            _translator = translator;
        }

        public SqlExpression Translate(
            SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if(_equalsWithMethodInfo.Equals(method))
            {
                var upperArguments = _expressionFactory.Upper(arguments, true);
                // Both uppercased arguments are compared with a SQL equality, and no type mapping
                // is supplied.
                return _expressionFactory.MakeBinary(ExpressionType.Equal, upperArguments[0], upperArguments[1], null);
            }

            // Anything else is forwarded with its original arguments, and the inner translator's
            // result, which may be null, is returned as is.
            return _translator.Translate(instance, method, arguments, logger);
        }
    }
}
