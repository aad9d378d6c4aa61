/*
 * Translates EF.Functions.Like calls, with or without an escape argument, into a LIKE whose value
 * and pattern are both wrapped in UPPER, which makes the match case-insensitive. It returns null
 * for any other method so that other translators can handle it.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Platform.Storage.EntityFrameworkCore.Query.ExpressionTranslators
{
    public class LikeTranslator : IMethodCallTranslator
    {
        /// <summary>
        /// This is the overload taking the DbFunctions instance, the matched value and the pattern.
        /// </summary>
        private static readonly MethodInfo _methodInfo
            = typeof(DbFunctionsExtensions).GetRuntimeMethod(
            nameof(DbFunctionsExtensions.Like), new[] { typeof(DbFunctions), typeof(string), typeof(string) });

        /// <summary>
        /// This is the same overload with an extra escape-character string.
        /// </summary>
        private static readonly MethodInfo _methodInfoWithEscape
            = typeof(DbFunctionsExtensions).GetRuntimeMethod(
            nameof(DbFunctionsExtensions.Like), new[] { typeof(DbFunctions), typeof(string), typeof(string), typeof(string) });

        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public LikeTranslator(
            ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        public virtual SqlExpression Translate(SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (Equals(method, _methodInfo))
            {
                // arguments[0] is the DbFunctions instance, so only the value at [1] and the
                // pattern at [2] are uppercased.
                var upperArguments = _sqlExpressionFactory.Upper(new[] { arguments[1], arguments[2] }, true);
                return _sqlExpressionFactory.Like(upperArguments[0], upperArguments[1]!);
            }
            if (Equals(method, _methodInfoWithEscape))
            {
                var upperArguments = _sqlExpressionFactory.Upper(new[] { arguments[1], arguments[2] }, true);
                // The escape character at [3] is passed through without being uppercased.
                return _sqlExpressionFactory.Like(upperArguments[0], upperArguments[1]!, arguments[3]!);
            }

            // Returning null tells EF that this translator does not handle the method.
            return null;
        }
    }
}
